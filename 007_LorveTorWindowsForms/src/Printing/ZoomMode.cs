namespace LorveTor.WindowsForms.Printing
{
    /// <summary>
    /// Specifies the different zoom modes that can be used for viewing a document.
    /// </summary>
    internal enum ZoomMode
    {
        /// <summary>
        /// The document is one hundred percent of normal size.
        /// </summary>
        ActualSize,
        /// <summary>
        /// The entire document page is displayed in the print preview.
        /// </summary>
        FullPage,
        /// <summary>
        /// The width of the print preview matches the width of the entire document page.
        /// </summary>
        PageWidth,
        /// <summary>
        /// Two pages are displayed side-by-side in the print preview.
        /// </summary>
        TwoPages,
        /// <summary>
        /// The zoom factor for the print preview has been explicitly set.
        /// </summary>
        Custom
    }
}
