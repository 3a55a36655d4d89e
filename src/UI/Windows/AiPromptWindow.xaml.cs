/*
 * Holds init-only settings for sending an image to a model for text extraction, with defaults for
 * the prompt, input limit, detail level, upload size and encoding. Callers set values through
 * object initializers and should call Validate before use, because nothing checks the values when
 * the object is built.
 *
 * AiPromptWindow shows the image beside an editable prompt, sends both through AiPromptClient as
 * soon as it is loaded and shows the text that comes back, which the user can copy. The image is
 * scaled down to MaxUploadDimension and encoded as the options' upload format first. A new request
 * cancels the one before it, and closing the window cancels the last.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValroTra.Utilities;

namespace ValroTra.UI.Windows
{
    /// <summary>
    /// 调用在线模型识别图片文字的窗口。
    /// </summary>
    public sealed partial class AiPromptWindow : Window
    {
        /// <summary>
        /// One client for all windows; a vision model can take well over the default 100 seconds
        /// for a large image.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };

        private readonly AiPromptWindowOptions _options;
        private readonly BitmapSource _image;
        private CancellationTokenSource? _request;

        /// <summary>
        /// 使用识别选项和要识别的图片初始化窗口。
        /// </summary>
        /// <exception cref="ArgumentException">选项中的值无效。</exception>
        public AiPromptWindow(AiPromptWindowOptions options, BitmapSource image)
        {
            ArgumentNullException.ThrowIfNull(options);
            ArgumentNullException.ThrowIfNull(image);
            options.Validate();
            _options = options;
            _image = image;
            InitializeComponent();
            PreviewImage.Source = image;
            // Zero means no limit, as it does for a TextBox.
            PromptTextBox.MaxLength = options.MaxInputCharacters;
            PromptTextBox.Text = options.OcrPrompt;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) => _ = RecognizeAsync();

        private void Window_Closed(object? sender, EventArgs e)
        {
            _request?.Cancel();
            _request = null;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) != 0 && RecognizeButton.IsEnabled)
            {
                _ = RecognizeAsync();
                e.Handled = true;
            }
        }

        private void RecognizeButton_Click(object sender, RoutedEventArgs e) => _ = RecognizeAsync();

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            if (ClipboardHelper.SetText(ResultTextBox.Text))
                AppHelper.ShowSuccess("识别结果已复制。");
            else
                AppHelper.ShowWarning("识别结果复制失败。");
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private async Task RecognizeAsync()
        {
            _request?.Cancel();
            var request = _request = new CancellationTokenSource();
            RecognizeButton.IsEnabled = false;
            CopyButton.IsEnabled = false;
            ResultTextBox.Text = string.Empty;
            StatusText.Text = "正在识别…";
            try
            {
                var (image, mediaType) = EncodeUploadImage();
                // A cleared prompt falls back to the options' prompt, which Validate keeps non-blank.
                var prompt = string.IsNullOrWhiteSpace(PromptTextBox.Text) ? _options.OcrPrompt : PromptTextBox.Text;
                var text = await AiPromptClient.SendAsync(Http, _options, prompt, image, mediaType, request.Token);
                ResultTextBox.Text = text;
                StatusText.Text = text.Length == 0 ? "图片中没有识别到文字。" : $"识别完成，共 {text.Length} 个字符。";
            }
            catch (OperationCanceledException) when (request.IsCancellationRequested)
            {
                // Closed, or replaced by a newer request that now owns the controls.
                return;
            }
            catch (OperationCanceledException)
            {
                // Only the client's own timeout cancels without the token.
                StatusText.Text = "识别超时，请稍后重试。";
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                StatusText.Text = "识别失败：" + ex.Message;
                StatusText.ToolTip = ex.Message;
            }

            RecognizeButton.IsEnabled = true;
            CopyButton.IsEnabled = ResultTextBox.Text.Length > 0;
        }

        /// <summary>
        /// The longest side is scaled down to MaxUploadDimension (0 keeps the size), then the
        /// bitmap is encoded as PNG or as JPEG with the options' quality.
        /// </summary>
        private (byte[] Image, string MediaType) EncodeUploadImage()
        {
            BitmapSource source = _image;
            var longest = Math.Max(source.PixelWidth, source.PixelHeight);
            if (_options.MaxUploadDimension > 0 && longest > _options.MaxUploadDimension)
            {
                var scale = (double)_options.MaxUploadDimension / longest;
                source = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            }

            var isPng = _options.UploadImageExtension.Trim().Equals(".png", StringComparison.OrdinalIgnoreCase);
            BitmapEncoder encoder = isPng ? new PngBitmapEncoder() : new JpegBitmapEncoder { QualityLevel = _options.UploadJpegQuality };
            encoder.Frames.Add(BitmapFrame.Create(source));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return (stream.ToArray(), isPng ? "image/png" : "image/jpeg");
        }
    }

    public sealed class AiPromptWindowOptions
    {
        /// <summary>
        /// Checks run in the order written and throw on the first failure, so only one bad property
        /// is reported per call. Whitespace-only strings count as blank, and zero passes both
        /// numeric limit checks.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(ApiUrl)) throw new ArgumentException("API 地址不能为空白。", nameof(ApiUrl));
            if (string.IsNullOrWhiteSpace(ApiKey)) throw new ArgumentException("API Key 不能为空白。", nameof(ApiKey));
            if (string.IsNullOrWhiteSpace(Model)) throw new ArgumentException("模型名称不能为空白。", nameof(Model));
            if (string.IsNullOrWhiteSpace(OcrPrompt)) throw new ArgumentException("OCR 提示词不能为空白。", nameof(OcrPrompt));
            if (string.IsNullOrWhiteSpace(ImageDetail)) throw new ArgumentException("图片细节级别不能为空白。", nameof(ImageDetail));
            if (MaxInputCharacters < 0) throw new ArgumentOutOfRangeException(nameof(MaxInputCharacters), "最大输入字符数不能小于 0。");
            if (MaxUploadDimension < 0) throw new ArgumentOutOfRangeException(nameof(MaxUploadDimension), "上传图片最长边不能小于 0。");

            // Trimming lets " .JPG " pass; a null extension becomes an empty string and fails.
            var extension = UploadImageExtension?.Trim() ?? string.Empty;
            if (!extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
                && !extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                && !extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("上传图片编码仅支持 .png、.jpg 或 .jpeg。", nameof(UploadImageExtension));
            }

            // Quality is checked even when the extension is .png.
            if (UploadJpegQuality is < 1 or > 100)
            {
                throw new ArgumentOutOfRangeException(nameof(UploadJpegQuality), "JPEG 质量必须在 1 到 100 之间。");
            }
        }

        public string ApiUrl { get; init; } = string.Empty;
        public string ApiKey { get; init; } = string.Empty;
        public string Model { get; init; } = string.Empty;
        public string OcrPrompt { get; init; } = DefaultOcrPrompt;
        public int MaxInputCharacters { get; init; } = DefaultMaxInputCharacters;
        public string ImageDetail { get; init; } = "high";
        public int MaxUploadDimension { get; init; } = 4096;
        public string UploadImageExtension { get; init; } = ".png";
        public int UploadJpegQuality { get; init; } = 90;
        public const int DefaultMaxInputCharacters = 5000;
        public const string DefaultOcrPrompt = "只提取图片中实际可见的文字，并按照阅读顺序输出。\n"
            + "合并仅由图片宽度造成的错误断行，保留真正的段落、标题、列表、表格和代码换行。\n"
            + "不得增删、纠正、改写、翻译或补全任何内容，也不要添加 Markdown。\n"
            + "图片中没有文字时返回空字符串。";
    }

}
