/*
 * Works out a file's MIME type and extension from the bytes it actually contains. The public
 * stream overload reads up to the first 8 KB into a pooled buffer and hands that span to the
 * private span-based Detect. That method tries fixed magic-number tables and per-format probes in
 * a set order, and only if none match does it try plain-text classification. An OLE compound hit
 * then reads the directory sector to choose doc, xls, ppt or msg, and a total miss checks for the
 * ISO 9660 marker at 32769. Both of those follow-ups move the stream, so the caller's position is
 * restored in finally whenever the stream can seek.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace FileStorage.Core.Helpers
{
    /// <summary>
    /// 根据文件头部（魔数）与有限的内容特征推断 MIME 类型与扩展名。
    /// </summary>
    /// <remarks>
    /// 上游声明的文件类型并不可靠，因此判定优先依据实际内容，而不是上游声明。
    /// 判定主要依赖流的前 8KB；OLE 复合文档与 ISO 镜像会按需再读取流中的其它位置。
    /// </remarks>
    public static class FileSignatureDetector
    {
        /// <summary>
        /// 判定所需的最大字节数。虽然真实文件若要自证身份必然位于开头，
        /// 但部分格式（如 UStar 标记位于偏移 257）需要多读一段才能区分。
        /// </summary>
        private const int HeaderSize = 8 * 1024;

        /// <summary>
        /// ISO 9660 主卷描述符中的 "CD001" 位于偏移 32769；流长度不足时视为不确定。
        /// </summary>
        private const int IsoSignatureOffset = 32769;

        /// <summary>
        /// OLE 复合文档目录项的大小（字节）。复合文档的文件头只记录了目录所在的扇区与扇区大小，
        /// 目录不在头部范围内时，区分 doc/xls/ppt/msg 需要额外读取一个扇区。
        /// </summary>
        private const int OleDirectoryEntrySize = 128;

        /// <summary>
        /// 根据流当前位置开始的内容判定文件类型，判定完成后流的位置会被恢复。
        /// </summary>
        /// <returns>可识别时返回类型，内容为空或无法识别时返回 null。</returns>
        public static FileSignature Detect(Stream stream)
        {
            // A null or unreadable stream yields null instead of an exception, so callers treat it
            // the same as unrecognised content.
            if (stream == null || !stream.CanRead)
            {
                return null;
            }

            // For non-seekable streams start is 0, but it is only used on paths that first check
            // CanSeek, so it never drives a seek.
            long start = stream.CanSeek ? stream.Position : 0;
            // The pool may hand back an array longer than HeaderSize, so every use below slices to
            // HeaderSize or to the byte count actually read.
            var header = ArrayPool<byte>.Shared.Rent(HeaderSize);
            try
            {
                // ReadAtLeast keeps reading until the buffer is full or the stream ends. Read is
                // therefore below HeaderSize only when the stream ran out: a 500-byte file gives
                // read = 500 and isWholeFile = true. A file of exactly 8192 bytes gives read ==
                // HeaderSize and is handled as a truncated sample.
                var read = ReadAtLeast(stream, header.AsSpan(0, HeaderSize));
                var span = header.AsSpan(0, read);
                var type = Detect(span, isWholeFile: read < HeaderSize);

                // FileType is a record, so == would compare by value; ReferenceEquals matches only
                // the single OleCompound sentinel instance.
                if (ReferenceEquals(type, OleCompound))
                {
                    // DetectOle always replaces the sentinel with Doc, Xls, Ppt or Msg, so the
                    // internal x-ole-storage type never reaches the caller.
                    type = DetectOle(stream, start, span);
                }
                else if (type == null)
                {
                    // The ISO probe runs only when even text detection failed. The zero-filled
                    // system area at the start of an ISO image contains NUL bytes, which makes
                    // DetectText reject it and lets this branch run.
                    type = DetectIso(stream, start);
                }

                // The internal record is copied into the public FileSignature type; null still
                // means unknown or empty.
                return type == null ? null : new FileSignature(type.ContentType, type.Extension);
            }
            finally
            {
                // The buffer goes back to the pool here, so no span over it may be kept beyond
                // this method.
                ArrayPool<byte>.Shared.Return(header);
                if (stream.CanSeek)
                {
                    // The position is restored even when detection throws, which undoes the seeks
                    // made by DetectOle and DetectIso.
                    stream.Position = start;
                }
            }
        }

        /// <summary>
        /// 判定本地文件的真实类型。
        /// </summary>
        public static FileSignature Detect(string fileName)
        {
            // The share flags let other processes keep writing to, or delete, the file while it is
            // probed. The using declaration closes the handle after Detect returns, and
            // Detect(Stream) rewinds nothing on a fresh FileStream except back to 0.
            using var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 4096);
            return Detect(stream);
        }

        /// <summary>
        /// 在一段已读入的头部数据内完成判定。
        /// </summary>
        /// <param name="isWholeFile">header 是否就是整个文件的全部内容，用于从严判定纯文本格式。</param>
        private static FileType Detect(ReadOnlySpan<byte> header, bool isWholeFile)
        {
            // An empty span means an empty stream. The stream overload then still tries DetectIso,
            // which returns null because the length is far below 32774.
            if (header.IsEmpty)
            {
                return null;
            }

            // Earlier probes win, and the order settles overlaps. For example, an MP4 whose first
            // box is 256 bytes long starts 00 00 01 00 66 74 79 70. That matches the ICO entry
            // among the weak signatures, but DetectIsoMedia runs first and returns Mp4.
            var type = Find(header, StrongSignatures)
                ?? DetectZip(header)
                ?? DetectRiff(header)
                ?? DetectIsoMedia(header)
                ?? DetectMatroska(header)
                ?? DetectOgg(header)
                ?? Find(header, WeakSignatures)
                ?? DetectMpegAudio(header)
                ?? DetectMpegTs(header)
                ?? DetectBmp(header);

            // 文本类格式没有固定魔数，必须放在所有二进制特征之后判定。
            return type ?? DetectText(header, isWholeFile);
        }

        /// <summary>
        /// 按注册顺序逐个比对魔数。仅适用于自证身份明确的格式，顺序即优先级，
        /// 新增格式时把更具体的放前面即可，不会误伤其它类型。
        /// </summary>
        private static FileType Find(ReadOnlySpan<byte> header, Signature[] signatures)
        {
            // The first entry that matches returns at once, so a later entry is never seen for a
            // header an earlier one already claimed.
            foreach (var item in signatures)
            {
                if (Matches(header, item.Offset, item.Magic))
                {
                    return item.Type;
                }
            }
            return null;
        }

        private static bool Matches(ReadOnlySpan<byte> header, int offset, ReadOnlySpan<byte> magic)
        {
            // The length check keeps Slice in range on short samples; the ustar entry at offset
            // 257 needs at least 262 bytes of header.
            return header.Length >= offset + magic.Length && header.Slice(offset, magic.Length).SequenceEqual(magic);
        }

        private static FileType DetectZip(ReadOnlySpan<byte> header)
        {
            // These are the three ZIP record markers: local file header, end of central directory
            // (an empty archive) and the spanned-archive marker.
            if (!Matches(header, 0, "PK\u0003\u0004"u8) && !Matches(header, 0, "PK\u0005\u0006"u8) && !Matches(header, 0, "PK\u0007\u0008"u8))
            {
                return null;
            }

            // ODF 系列按规范把 mimetype 作为第一个条目且以 STORED 方式写入，差异直接可读。
            if (Matches(header, 30, "mimetype"u8))
            {
                // A ZIP local file header is 30 bytes, followed by the name "mimetype" at 30..37,
                // so its stored content starts at 38 when the extra field is empty. Matching at 30
                // already guarantees at least 38 bytes, so the length passed to Slice is never
                // negative.
                var declared = header.Slice(38, Math.Min(header.Length - 38, 64));
                if (declared.StartsWith("application/epub+zip"u8))
                {
                    return Epub;
                }
                // These are prefix tests, so a declared type such as ...opendocument.text-template
                // also maps to Odt. An unlisted mimetype falls through to the OOXML checks below
                // and usually ends as Zip.
                if (declared.StartsWith("application/vnd.oasis.opendocument.text"u8))
                {
                    return Odt;
                }
                if (declared.StartsWith("application/vnd.oasis.opendocument.spreadsheet"u8))
                {
                    return Ods;
                }
                if (declared.StartsWith("application/vnd.oasis.opendocument.presentation"u8))
                {
                    return Odp;
                }
            }

            // Office Open XML 之间以条目名区分；该名 ASCII 部分位于最初的本地文件头内，这里只看头部即可。
            if (header.IndexOf("word/"u8) >= 0)
            {
                return Docx;
            }
            if (header.IndexOf("xl/"u8) >= 0)
            {
                return Xlsx;
            }
            if (header.IndexOf("ppt/"u8) >= 0)
            {
                return Pptx;
            }
            if (header.IndexOf("AndroidManifest.xml"u8) >= 0)
            {
                return Apk;
            }
            if (header.IndexOf("META-INF/MANIFEST.MF"u8) >= 0)
            {
                return Jar;
            }
            // Any ZIP-based file without one of the markers above, including an empty archive, is
            // reported as plain zip.
            return Zip;
        }

        private static FileType DetectRiff(ReadOnlySpan<byte> header)
        {
            if (!Matches(header, 0, "RIFF"u8))
            {
                return null;
            }

            // Bytes 4..7 hold the RIFF chunk size and are ignored; the form type at offset 8 alone
            // picks the format.
            if (Matches(header, 8, "WAVE"u8))
            {
                return Wav;
            }
            if (Matches(header, 8, "AVI "u8))
            {
                return Avi;
            }
            if (Matches(header, 8, "WEBP"u8))
            {
                return Webp;
            }
            // 其它 RIFF 子类型未收录，按无法确定处理。
            return null;
        }

        /// <summary>
        /// 处理 ftyp 容器：MP4/MOV/M4A/3GP/HEIC/AVIF 共用同一结构，差异全部落在从偏移 8 开始的 brand（大小写敏感）。
        /// </summary>
        private static FileType DetectIsoMedia(ReadOnlySpan<byte> header)
        {
            // The ftyp test alone only needs 8 bytes; the extra length check makes sure the 4-byte
            // major brand at 8..11 is present.
            if (!Matches(header, 4, "ftyp"u8) || header.Length < 12)
            {
                return null;
            }

            // Only the major brand is inspected; the compatible-brand list that follows it is
            // ignored.
            var brand = header.Slice(8, 4);
            if (brand.SequenceEqual("qt  "u8))
            {
                return QuickTime;
            }
            if (brand.SequenceEqual("M4A "u8) || brand.SequenceEqual("M4B "u8))
            {
                return M4a;
            }
            if (brand.SequenceEqual("heic"u8) || brand.SequenceEqual("heix"u8) || brand.SequenceEqual("hevc"u8)
                || brand.SequenceEqual("mif1"u8) || brand.SequenceEqual("msf1"u8))
            {
                return Heic;
            }
            if (brand.SequenceEqual("avif"u8) || brand.SequenceEqual("avis"u8))
            {
                return Avif;
            }
            // A prefix test, so every brand beginning "3g" (3gp4, 3gp5, 3g2a and so on) is
            // reported as 3gp.
            if (brand.StartsWith("3g"u8))
            {
                return ThreeGp;
            }
            // Any other brand, including isom, mp42 or an unknown one, defaults to mp4.
            return Mp4;
        }

        private static FileType DetectMatroska(ReadOnlySpan<byte> header)
        {
            if (!Matches(header, 0, EbmlMagic))
            {
                return null;
            }

            // .mkv 与 .webm 共用 EBML 容器，以头部中是否出现 DocType "webm" 区分。
            return header.IndexOf("webm"u8) >= 0 ? WebM : Mkv;
        }

        private static FileType DetectOgg(ReadOnlySpan<byte> header)
        {
            if (!Matches(header, 0, "OggS"u8))
            {
                return null;
            }

            // 仅当搜索范围内存在 Theora 首包时才归类为视频，否则视为音频。
            return header.IndexOf("theora"u8) >= 0 ? OggVideo : Ogg;
        }

        private static FileType DetectMpegAudio(ReadOnlySpan<byte> header)
        {
            // This is an 11-bit frame sync: 0xFF, then the top three bits of the next byte set.
            // The UTF-16LE BOM FF FE has them too, and is left to DetectText.
            if (header.Length < 2 || header[0] != 0xFF || (header[1] & 0xE0) != 0xE0 || Matches(header, 0, Utf16LeBom))
            {
                return null;
            }

            // Bits 2..1 of the second byte are the layer field. For FF FB, (0xFB >> 1) & 3 = 1,
            // which is non-zero and so Mp3.
            var layer = (header[1] >> 1) & 0x3;
            if (layer == 0)
            {
                // layer 为 0 时只有 ADTS 帧头才能确定为 AAC。
                return (header[1] & 0xF6) == 0xF0 ? Aac : null;
            }
            // Every non-zero layer value maps to mp3; layers 1, 2 and 3 are not told apart.
            return Mp3;
        }

        /// <summary>
        /// MPEG-TS 没有可读标记，只能依据相隔 188 字节的连续同步字 0x47 来判断。
        /// </summary>
        private static FileType DetectMpegTs(ReadOnlySpan<byte> header)
        {
            // At least 189 bytes are needed so that byte 188, the start of the second 188-byte
            // packet, exists.
            if (header.Length <= 188 || header[0] != 0x47 || header[188] != 0x47)
            {
                return null;
            }
            // The third sync byte is only demanded when the sample holds it. A 300-byte sample
            // with 0x47 at 0 and 188 is accepted on two packets.
            if (header.Length > 376 && header[376] != 0x47)
            {
                return null;
            }
            return MpegTs;
        }

        /// <summary>
        /// BMP 几乎没有"魔数"，只有 "BM"、保留字节必须为 0 的不变式和差异很大的 DIB 头长度字段。
        /// 仅依赖 "BM" 会命中几乎所有以 "BM" 开头的乱码，因此这里要求三重一致才能识别。
        /// </summary>
        private static FileType DetectBmp(ReadOnlySpan<byte> header)
        {
            // 0x42 0x4D is "BM". Eighteen bytes cover the reserved fields and the DIB header size
            // read below.
            if (header.Length < 18 || header[0] != 0x42 || header[1] != 0x4D)
            {
                return null;
            }
            // The two 16-bit reserved fields at offsets 6..9 are read as one 32-bit value, so both
            // must be zero.
            if (BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(6, 4)) != 0)
            {
                return null;
            }

            // The DIB header size at offset 14 must be one of the listed values. Text that starts
            // "BM" puts printable bytes at 6..9, and an unknown size such as 0 is also refused, so
            // neither is reported as a bitmap.
            var dibHeaderSize = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(14, 4));
            if (dibHeaderSize is not (12 or 40 or 52 or 56 or 64 or 108 or 124))
            {
                return null;
            }
            return Bmp;
        }

        private static FileType DetectText(ReadOnlySpan<byte> header, bool isWholeFile)
        {
            // A UTF-16 BOM decides the result on its own; the content is not validated, and XML,
            // JSON and CSV checks are never tried for UTF-16 text.
            if (Matches(header, 0, Utf16LeBom) || Matches(header, 0, Utf16BeBom))
            {
                return Text;
            }

            var hasUtf8Bom = Matches(header, 0, Utf8Bom);
            // The UTF-8 BOM is dropped before validation and before the markup checks, so "EF BB
            // BF <?xml" still counts as XML.
            var content = hasUtf8Bom ? header[3..] : header;
            if (!isWholeFile)
            {
                // 样本在 8KB 处截断时可能落在多字节字符中间，尾部残片不应被判为非法编码。
                content = TrimIncompleteUtf8(content);
            }

            // A file holding only a UTF-8 BOM leaves an empty span and is not classed as text. A
            // NUL or other forbidden control byte rejects the whole sample.
            if (content.IsEmpty || !IsValidUtf8(content) || HasControlCharacters(content))
            {
                return null;
            }

            // Leading spaces, tabs and line breaks are skipped only for the markup, JSON and CSV
            // tests; validation above has already seen the full content.
            var trimmed = content.TrimStart(" \t\r\n"u8);
            if (StartsWithIgnoreCase(trimmed, "<?xml"u8))
            {
                // 带 XML 声明的 SVG 很常见，先于通用 XML 判定，避免被归入 application/xml。
                return trimmed.IndexOf("<svg"u8) < 0 ? Xml : Svg;
            }
            if (StartsWithIgnoreCase(trimmed, "<svg"u8))
            {
                return Svg;
            }
            // Only a document that opens with a doctype or an html element counts; an HTML
            // fragment such as "<div>" stays plain text, or CSV if its first line qualifies.
            if (StartsWithIgnoreCase(trimmed, "<!doctype html"u8) || StartsWithIgnoreCase(trimmed, "<html"u8))
            {
                return Html;
            }

            // JSON is tested before CSV, so a JSON array whose first line holds two semicolons is
            // still JSON.
            if (IsJson(trimmed, isWholeFile))
            {
                return Json;
            }

            if (IsCsv(trimmed))
            {
                return Csv;
            }

            return Text;
        }

        /// <summary>
        /// 只认容器为对象或数组的 JSON：纯标量（如单独的一个 "1"）在日志/样本数据中过于常见，
        /// 不应被识别为 JSON。
        /// </summary>
        private static bool IsJson(ReadOnlySpan<byte> content, bool isWholeFile)
        {
            // Trimmed content can be empty, for example a file of only spaces. This guard then
            // returns false, and the caller ends at Text.
            if (content.IsEmpty || (content[0] != (byte)'{' && content[0] != (byte)'['))
            {
                return false;
            }

            // 只有在拿到完整内容时才要求收尾匹配；截断内容无法证明缺失的是样本之外还是本文档的结尾。
            if (!isWholeFile)
            {
                return true;
            }
            var trimmed = content.TrimEnd(" \t\r\n"u8);
            // Content is non-empty and starts with a bracket that TrimEnd cannot remove, so
            // trimmed[^1] is always in range. "[1,2]\n" passes; "{\"a\":1" fails and falls through
            // to the CSV check.
            return trimmed[^1] == (content[0] == (byte)'{' ? (byte)'}' : (byte)']');
        }

        /// <summary>
        /// 按首行中的分隔符数量做保守判断：要求 2 个及以上分号或 2 个及以上 Tab，
        /// 不满足计数条件的单行文本仍回落为纯文本。
        /// </summary>
        private static bool IsCsv(ReadOnlySpan<byte> content)
        {
            // Only the first line is examined; it runs up to the first CR or LF, or is the whole
            // content when there is neither.
            var lineEnd = content.IndexOfAny((byte)'\r', (byte)'\n');
            var firstLine = lineEnd < 0 ? content : content[..lineEnd];
            // Commas are not counted, so "a,b,c" stays plain text while "a;b;c" or two tabs makes
            // CSV.
            return CountOf(firstLine, (byte)';') >= 2 || CountOf(firstLine, (byte)'\t') >= 2;
        }

        private static bool HasControlCharacters(ReadOnlySpan<byte> text)
        {
            foreach (var value in text)
            {
                // Tab, LF, CR, form feed and ESC are allowed, while NUL and every other byte below
                // 0x20 mark the sample as binary. Bytes from 0x80 up are left to the UTF-8 check.
                if (value < 0x20 && value != '\t' && value != '\n' && value != '\r' && value != '\f' && value != 0x1B)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 当探测窗口截断了多字节 UTF-8 字符（常见于 8KB 边界恰好落在一个中文字符中间）时，
        /// 尾部残留的字节已经无法拼出合法字符，直接拿来做 UTF-8 校验会让整个文本文件误判为二进制。
        /// UTF-8 是自同步编码，向前最多回退 3 个字节一定能踩到下一个字符边界。
        /// </summary>
        private static ReadOnlySpan<byte> TrimIncompleteUtf8(ReadOnlySpan<byte> text)
        {
            // At most the last four bytes are checked, walking back over continuation bytes
            // (10xxxxxx) until a lead byte or an ASCII byte is found.
            for (var i = text.Length - 1; i >= 0 && i >= text.Length - 4; i--)
            {
                var value = text[i];
                if ((value & 0xC0) != 0x80)
                {
                    if (value < 0x80)
                    {
                        return text;
                    }
                    var charLength = value >= 0xF0 ? 4 : value >= 0xE0 ? 3 : 2;
                    // The sequence length comes from the lead byte. If the sample ends E4 B8, the
                    // lead E4 sits at Length-2 and needs 3 bytes, so Length+1 > Length and both
                    // bytes are cut. A complete E4 B8 AD at the end gives exactly Length and is
                    // kept.
                    return i + charLength > text.Length ? text[..i] : text;
                }
            }
            // If the last four bytes are all continuation bytes, nothing is trimmed, and
            // IsValidUtf8 then rejects the sample.
            return text;
        }

        private static bool StartsWithIgnoreCase(ReadOnlySpan<byte> text, ReadOnlySpan<byte> prefix)
        {
            if (text.Length < prefix.Length)
            {
                return false;
            }
            for (var i = 0; i < prefix.Length; i++)
            {
                // OR-ing in 0x20 folds ASCII capitals to lower case. For the punctuation in the
                // prefixes used here, the only other bytes it equates are control bytes that
                // HasControlCharacters has already rejected.
                if ((text[i] | 0x20) != (prefix[i] | 0x20))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// OLE 复合文档是 doc/xls/ppt/msg 共用的容器，需要读取目录扇区并逐项比对条目名才能区分。
        /// </summary>
        private static FileType DetectOle(Stream stream, long start, ReadOnlySpan<byte> header)
        {
            // The fields read below end at offset 51, so a shorter sample cannot be parsed and
            // falls back to doc.
            if (header.Length < 52)
            {
                return Doc;
            }

            // These are the little-endian CFB header fields: sector shift at 30 and first
            // directory sector at 48. The only shifts accepted are 9 (512-byte sectors) and 12
            // (4096-byte sectors).
            var sectorShift = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(30, 2));
            var firstDirectorySector = BinaryPrimitives.ReadInt32LittleEndian(header.Slice(48, 4));
            if (sectorShift is not (9 or 12) || firstDirectorySector < 0)
            {
                return Doc;
            }

            var sectorSize = 1 << sectorShift;
            // 扇区 0 恒为文件头，目录从扇区 1 开始。
            var offset = (long)(firstDirectorySector + 1) * sectorSize;
            byte[] rented = null;
            try
            {
                ReadOnlySpan<byte> directory;
                // Because the header span may be shorter than 8 KB for small files, this test also
                // covers directories that lie past the end of a short file.
                if (offset + sectorSize <= header.Length)
                {
                    directory = header.Slice((int)offset, sectorSize);
                }
                else
                {
                    // 目录扇区位于头 8KB 之外时（深目录或大扇区文件），再补读一次而不是放弃判定；
                    // 目录扇区超出流的范围时按 doc 处理。
                    if (!stream.CanSeek || start + offset + sectorSize > stream.Length)
                    {
                        return Doc;
                    }
                    // The rented array can be larger than one sector, so only the first sectorSize
                    // bytes are read and used.
                    rented = ArrayPool<byte>.Shared.Rent(sectorSize);
                    // Moving the stream here is safe because the public Detect restores the
                    // original position in its finally block.
                    stream.Position = start + offset;
                    var read = ReadAtLeast(stream, rented.AsSpan(0, sectorSize));
                    // A short read yields a partial sector; DetectOleDirectory only looks at
                    // complete 128-byte entries within it.
                    directory = rented.AsSpan(0, read);
                }
                return DetectOleDirectory(directory);
            }
            finally
            {
                if (rented != null)
                {
                    ArrayPool<byte>.Shared.Return(rented);
                }
            }
        }

        private static FileType DetectOleDirectory(ReadOnlySpan<byte> directory)
        {
            // Only the sector handed in is scanned: 4 entries for 512-byte sectors and 32 for
            // 4096-byte sectors. Streams named in later directory sectors are not seen, and the
            // result falls back to doc.
            for (var entry = 0; entry + OleDirectoryEntrySize <= directory.Length; entry += OleDirectoryEntrySize)
            {
                // Each entry begins with a 64-byte UTF-16LE name field. Matching is by byte prefix
                // and does not consult the name-length field.
                var name = directory.Slice(entry, 64);
                // Entries are tested in directory order and the first entry matching any name
                // wins. Within one entry, the names are tried in the order written here.
                if (name.StartsWith(WordDocumentName))
                {
                    return Doc;
                }
                // xls 的工作簿流可能名为 "Workbook" 或 "Book"。
                if (name.StartsWith(WorkbookName) || name.StartsWith(BookName))
                {
                    return Xls;
                }
                if (name.StartsWith(PowerPointName))
                {
                    return Ppt;
                }
                // Any entry whose name starts with this prefix classifies the file as msg.
                if (name.StartsWith(OutlookMessageName))
                {
                    return Msg;
                }
            }

            // 无法继续细分时按 doc 处理。
            return Doc;
        }

        /// <summary>
        /// 只在 ISO 9660 主卷描述符的固定位置（偏移 32769）比对 "CD001"，不在其它位置搜索。
        /// </summary>
        private static FileType DetectIso(Stream stream, long start)
        {
            // The stream must hold at least 32769 + 5 bytes beyond start. A non-seekable stream
            // cannot be probed here and yields null.
            if (!stream.CanSeek || stream.Length - start < IsoSignatureOffset + 5)
            {
                return null;
            }

            Span<byte> marker = stackalloc byte[5];
            // This seek is undone by the finally block in the public Detect.
            stream.Position = start + IsoSignatureOffset;
            if (ReadAtLeast(stream, marker) != marker.Length || !marker.SequenceEqual("CD001"u8))
            {
                return null;
            }

            return Iso;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until the span is full or
        /// Read returns 0. A total below the span length therefore means end of stream; exceptions
        /// from Read propagate.
        /// </summary>
        private static int ReadAtLeast(Stream stream, Span<byte> buffer)
        {
            var total = 0;
            while (total < buffer.Length)
            {
                var count = stream.Read(buffer[total..]);
                if (count <= 0)
                {
                    break;
                }
                total += count;
            }
            return total;
        }

        /// <summary>
        /// 逐个解码 UTF-8 标量值，遇到任何非法序列即判定为无效。
        /// </summary>
        private static bool IsValidUtf8(ReadOnlySpan<byte> text)
        {
            while (!text.IsEmpty)
            {
                // A truncated final sequence reports NeedMoreData rather than Done and also fails
                // here, which is why truncated samples go through TrimIncompleteUtf8 first.
                if (Rune.DecodeFromUtf8(text, out _, out var consumed) != OperationStatus.Done)
                {
                    return false;
                }
                text = text[consumed..];
            }
            return true;
        }

        private static int CountOf(ReadOnlySpan<byte> text, byte value)
        {
            var count = 0;
            foreach (var item in text)
            {
                if (item == value)
                {
                    count++;
                }
            }
            return count;
        }

        // ------------------------------------------------------------------
        // 图片
        // ------------------------------------------------------------------
        private static readonly FileType Png = new("image/png", "png");
        private static readonly FileType Jpeg = new("image/jpeg", "jpg");
        private static readonly FileType Gif = new("image/gif", "gif");
        private static readonly FileType Bmp = new("image/bmp", "bmp");
        private static readonly FileType Tiff = new("image/tiff", "tif");
        private static readonly FileType Webp = new("image/webp", "webp");
        private static readonly FileType Heic = new("image/heic", "heic");
        private static readonly FileType Avif = new("image/avif", "avif");
        private static readonly FileType Ico = new("image/x-icon", "ico");
        private static readonly FileType Svg = new("image/svg+xml", "svg");
        private static readonly FileType Psd = new("image/vnd.adobe.photoshop", "psd");
        private static readonly FileType Djvu = new("image/vnd.djvu", "djvu");

        // ------------------------------------------------------------------
        // 文档
        // ------------------------------------------------------------------
        private static readonly FileType Pdf = new("application/pdf", "pdf");
        private static readonly FileType PostScript = new("application/postscript", "ps");
        private static readonly FileType Rtf = new("application/rtf", "rtf");
        private static readonly FileType Doc = new("application/msword", "doc");
        private static readonly FileType Xls = new("application/vnd.ms-excel", "xls");
        private static readonly FileType Ppt = new("application/vnd.ms-powerpoint", "ppt");
        private static readonly FileType Msg = new("application/vnd.ms-outlook", "msg");
        private static readonly FileType Docx = new("application/vnd.openxmlformats-officedocument.wordprocessingml.document", "docx");
        private static readonly FileType Xlsx = new("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "xlsx");
        private static readonly FileType Pptx = new("application/vnd.openxmlformats-officedocument.presentationml.presentation", "pptx");
        private static readonly FileType Odt = new("application/vnd.oasis.opendocument.text", "odt");
        private static readonly FileType Ods = new("application/vnd.oasis.opendocument.spreadsheet", "ods");
        private static readonly FileType Odp = new("application/vnd.oasis.opendocument.presentation", "odp");
        private static readonly FileType Epub = new("application/epub+zip", "epub");

        // ------------------------------------------------------------------
        // 压缩与镜像
        // ------------------------------------------------------------------
        private static readonly FileType Zip = new("application/zip", "zip");
        private static readonly FileType Jar = new("application/java-archive", "jar");
        private static readonly FileType Apk = new("application/vnd.android.package-archive", "apk");
        private static readonly FileType Rar = new("application/vnd.rar", "rar");
        private static readonly FileType SevenZip = new("application/x-7z-compressed", "7z");
        private static readonly FileType Gzip = new("application/gzip", "gz");
        private static readonly FileType Bzip2 = new("application/x-bzip2", "bz2");
        private static readonly FileType Xz = new("application/x-xz", "xz");
        private static readonly FileType Zstd = new("application/zstd", "zst");
        private static readonly FileType Tar = new("application/x-tar", "tar");
        private static readonly FileType Cab = new("application/vnd.ms-cab-compressed", "cab");
        /// <summary>
        /// Only DetectIso produces this type; the span-based Detect never returns it.
        /// </summary>
        private static readonly FileType Iso = new("application/x-iso9660-image", "iso");

        // ------------------------------------------------------------------
        // 音频
        // ------------------------------------------------------------------
        private static readonly FileType Mp3 = new("audio/mpeg", "mp3");
        private static readonly FileType Aac = new("audio/aac", "aac");
        private static readonly FileType M4a = new("audio/mp4", "m4a");
        private static readonly FileType Wav = new("audio/wav", "wav");
        private static readonly FileType Flac = new("audio/flac", "flac");
        private static readonly FileType Ogg = new("audio/ogg", "ogg");
        private static readonly FileType Midi = new("audio/midi", "mid");
        private static readonly FileType Amr = new("audio/amr", "amr");

        // ------------------------------------------------------------------
        // 视频
        // ------------------------------------------------------------------
        private static readonly FileType Mp4 = new("video/mp4", "mp4");
        private static readonly FileType QuickTime = new("video/quicktime", "mov");
        private static readonly FileType ThreeGp = new("video/3gpp", "3gp");
        private static readonly FileType Avi = new("video/x-msvideo", "avi");
        private static readonly FileType Mkv = new("video/x-matroska", "mkv");
        private static readonly FileType WebM = new("video/webm", "webm");
        private static readonly FileType Flv = new("video/x-flv", "flv");
        private static readonly FileType Wmv = new("video/x-ms-wmv", "wmv");
        private static readonly FileType Mpeg = new("video/mpeg", "mpg");
        private static readonly FileType MpegTs = new("video/mp2t", "ts");
        private static readonly FileType OggVideo = new("video/ogg", "ogv");

        // ------------------------------------------------------------------
        // 字体
        // ------------------------------------------------------------------
        private static readonly FileType Woff = new("font/woff", "woff");
        private static readonly FileType Woff2 = new("font/woff2", "woff2");
        private static readonly FileType Otf = new("font/otf", "otf");
        private static readonly FileType Ttf = new("font/ttf", "ttf");

        // ------------------------------------------------------------------
        // 可执行与数据库
        // ------------------------------------------------------------------
        private static readonly FileType Exe = new("application/vnd.microsoft.portable-executable", "exe");
        private static readonly FileType Wasm = new("application/wasm", "wasm");
        private static readonly FileType Sqlite = new("application/vnd.sqlite3", "sqlite");

        // ------------------------------------------------------------------
        // 文本
        // ------------------------------------------------------------------
        private static readonly FileType Text = new("text/plain", "txt");
        private static readonly FileType Csv = new("text/csv", "csv");
        private static readonly FileType Html = new("text/html", "html");
        private static readonly FileType Xml = new("application/xml", "xml");
        private static readonly FileType Json = new("application/json", "json");
        /// <summary>
        /// An internal sentinel: Find returns it for the OLE magic, and the public Detect swaps it
        /// for a concrete Office type before returning.
        /// </summary>
        private static readonly FileType OleCompound = new("application/x-ole-storage", "doc");

        /// <summary>
        /// 按优先级排序的强魔数：越具体的放越前面，OLE 复合文档放在最后，再单独细分。
        /// </summary>
        private static readonly Signature[] StrongSignatures =
        {
            new(0, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, Png),
            new(0, new byte[] { 0xFF, 0xD8, 0xFF }, Jpeg),
            new(0, "GIF87a"u8.ToArray(), Gif),
            new(0, "GIF89a"u8.ToArray(), Gif),
            new(0, new byte[] { 0x49, 0x49, 0x2A, 0x00 }, Tiff),
            new(0, new byte[] { 0x4D, 0x4D, 0x00, 0x2A }, Tiff),
            new(0, "8BPS"u8.ToArray(), Psd),
            new(0, "AT&TFORM"u8.ToArray(), Djvu),
            new(0, "%PDF-"u8.ToArray(), Pdf),
            new(0, "%!PS"u8.ToArray(), PostScript),
            new(0, "{\\rtf"u8.ToArray(), Rtf),
            new(0, new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x01, 0x00 }, Rar),
            new(0, new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00 }, Rar),
            new(0, new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C }, SevenZip),
            new(0, new byte[] { 0x1F, 0x8B }, Gzip),
            new(0, "BZh"u8.ToArray(), Bzip2),
            new(0, new byte[] { 0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00 }, Xz),
            new(0, new byte[] { 0x28, 0xB5, 0x2F, 0xFD }, Zstd),
            new(0, "MSCF"u8.ToArray(), Cab),
            new(257, "ustar"u8.ToArray(), Tar),
            new(0, "ID3"u8.ToArray(), Mp3),
            new(0, "fLaC"u8.ToArray(), Flac),
            new(0, "MThd"u8.ToArray(), Midi),
            new(0, "#!AMR"u8.ToArray(), Amr),
            new(0, "FLV"u8.ToArray(), Flv),
            new(0, new byte[] { 0x30, 0x26, 0xB2, 0x75, 0x8E, 0x66, 0xCF, 0x11 }, Wmv),
            new(0, "wOFF"u8.ToArray(), Woff),
            new(0, "wOF2"u8.ToArray(), Woff2),
            new(0, "OTTO"u8.ToArray(), Otf),
            new(0, "SQLite format 3\0"u8.ToArray(), Sqlite),
            new(0, new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }, OleCompound),
        };

        /// <summary>
        /// 必须在所有强特征之后尝试的弱特征：这些魔数短，容易被同长度的随机字节命中。
        /// </summary>
        private static readonly Signature[] WeakSignatures =
        {
            new(0, new byte[] { 0x00, 0x00, 0x01, 0xBA }, Mpeg),
            new(0, new byte[] { 0x00, 0x00, 0x01, 0xB3 }, Mpeg),
            new(0, new byte[] { 0x00, 0x61, 0x73, 0x6D }, Wasm),
            new(0, new byte[] { 0x00, 0x01, 0x00, 0x00, 0x00 }, Ttf),
            new(0, new byte[] { 0x00, 0x00, 0x01, 0x00 }, Ico),
            new(0, "MZ"u8.ToArray(), Exe),
        };

        /// <summary>
        /// These are the EBML magic bytes shared by Matroska and WebM files.
        /// </summary>
        private static readonly byte[] EbmlMagic = { 0x1A, 0x45, 0xDF, 0xA3 };
        private static readonly byte[] Utf8Bom = { 0xEF, 0xBB, 0xBF };
        /// <summary>
        /// This BOM is checked in two places: DetectMpegAudio skips FF FE so that DetectText can
        /// claim UTF-16LE files.
        /// </summary>
        private static readonly byte[] Utf16LeBom = { 0xFF, 0xFE };
        private static readonly byte[] Utf16BeBom = { 0xFE, 0xFF };

        /// <summary>
        /// Encoding.Unicode is UTF-16LE, matching how CFB stores directory names. The arrays carry
        /// no terminating NUL, so each acts as a name prefix.
        /// </summary>
        private static readonly byte[] WordDocumentName = Encoding.Unicode.GetBytes("WordDocument");
        private static readonly byte[] WorkbookName = Encoding.Unicode.GetBytes("Workbook");
        private static readonly byte[] BookName = Encoding.Unicode.GetBytes("Book");
        private static readonly byte[] PowerPointName = Encoding.Unicode.GetBytes("PowerPoint Document");
        private static readonly byte[] OutlookMessageName = Encoding.Unicode.GetBytes("__substg1.0_");

        /// <summary>
        /// Magic is stored as an array and converts implicitly to ReadOnlySpan when passed to
        /// Matches.
        /// </summary>
        private readonly record struct Signature(int Offset, byte[] Magic, FileType Type);

        /// <summary>
        /// A sealed record, so instances compare by value; Detect relies on reference identity only
        /// for the OleCompound sentinel.
        /// </summary>
        private sealed record FileType(string ContentType, string Extension);
    }
}
