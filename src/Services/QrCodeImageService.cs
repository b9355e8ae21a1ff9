/*
 * Turns a non-empty string into QR code PNG bytes with QRCoder, using error-correction level Q, 8
 * pixels per module and a drawn quiet zone. It then decodes those bytes into a frozen WPF bitmap.
 * CreateBitmap calls CreatePngBytes, which checks the input through PayloadForEncoding first.
 */
using System.IO;
using QRCoder;
using System.Windows.Media.Imaging;

namespace IxvoLor.App.Services;

public static class QrCodeImageService
{
    internal static string PayloadForEncoding(string payload)
    {
        // Null or "" throws, but a whitespace-only string passes and is encoded as given.
        if (string.IsNullOrEmpty(payload)) throw new ArgumentException("QR payload is required.", nameof(payload));
        return payload;
    }

    internal static byte[] CreatePngBytes(string payload)
    {
        var qrPayload = PayloadForEncoding(payload);
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(qrPayload, QRCodeGenerator.ECCLevel.Q);
        using var code = new PngByteQRCode(data);
        return code.GetGraphic(8, drawQuietZones: true);
    }

    public static BitmapSource CreateBitmap(string payload)
    {
        using var stream = new MemoryStream(CreatePngBytes(payload));
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad makes EndInit read the whole stream, so the image no longer needs the
        // MemoryStream after the using block disposes it.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing makes the bitmap read-only, so it can be used from threads other than the one
        // that created it.
        image.Freeze();
        return image;
    }
}
