/*
 * Holds init-only settings for sending an image to a model for text extraction, with defaults for
 * the prompt, input limit, detail level, upload size and encoding. Callers set values through
 * object initializers and should call Validate before use, because nothing checks the values when
 * the object is built.
 */
using System;

namespace ValroTra.UI.Windows
{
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
