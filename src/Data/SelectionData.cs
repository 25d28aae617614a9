/*
 * Holds immutable content and a selection type, plus one mutable cancel flag.
 */
using wellevia.Enums;

namespace wellevia.Data
{
    public class SelectionData
    {
        public SelectionData(string content, SelectionType selectionType)
        {
            Content = content;
            SelectionType = selectionType;
        }

        public string Content { get; }
        public SelectionType SelectionType { get; }
        /// <summary>
        /// IsCancel is the only settable property, so a receiver can flag cancellation on the same
        /// object it was given.
        /// </summary>
        public bool IsCancel { get; set; }
    }
}
