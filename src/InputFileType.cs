/*
 * Kinds of input source, numbered from 1: files, pictures, video, barcodes, scans.
 */
namespace ZendaLia
{
    public enum InputFileType
    {
        File = 1,
        Picture = 2,
        Video = 3,
        BarCode = 4,
        Other = 5,
        PhotoScann = 6,
    }
}
