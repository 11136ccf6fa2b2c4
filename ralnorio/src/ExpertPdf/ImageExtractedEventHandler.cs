namespace ExpertPdf
{
    /// <summary>
    /// Called once for each image that PdfImgExtract.ExtractImages extracts.
    /// </summary>
    public delegate void ImageExtractedEventHandler(ImageExtractedEventArgs args);
}
