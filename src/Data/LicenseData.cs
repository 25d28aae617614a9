/*
 * Plain holder for license fields, including raw user and signature byte arrays. No logic is
 * attached.
 */
using System;

namespace wellevia.Data
{
    internal class LicenseData
    {
        internal string Id { get; set; }
        internal string Email { get; set; }
        internal DateTime EndDate { get; set; }
        internal string UserName { get; set; }
        internal byte[] UserData { get; set; }
        internal byte[] SignatureData { get; set; }
    }
}
