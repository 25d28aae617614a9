/*
 * Stores a top and left coordinate pair.
 */
namespace wellevia.Data
{
    public class Search
    {
        public double Top { get; set; }
        public double Left { get; set; }
    }
}
