using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using QRCoder;

namespace CodeurProjectWatcher.Wpf.Windows;

/// <summary>
/// Shows the stored OpenAI key as a QR code, so it can be scanned onto another device.
/// </summary>
public partial class OpenAiQrWindow : Window
{
    public OpenAiQrWindow(string apiKey)
    {
        InitializeComponent();

        using var generator = new QRCodeGenerator();
        using QRCodeData data = generator.CreateQrCode(apiKey, QRCodeGenerator.ECCLevel.Q);
        byte[] png = new PngByteQRCode(data).GetGraphic(10);

        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        image.EndInit();
        image.Freeze();

        ImgQrCode.Source = image;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
