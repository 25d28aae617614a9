/*
 * Declares a disposable service type with no members of its own.
 */
using System;

namespace wellevia.Interfaces
{
    interface IUsbService : IDisposable
    {
    }
}
