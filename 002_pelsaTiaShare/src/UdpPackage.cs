/*
 * One message class for every protocol packet, with Type selecting which properties travel.
 * Serialize writes the type byte, then the type-specific fields through BinaryWriter, then
 * Timestamp as an Int64. Deserialize reads in exactly the same order, so any change to one side
 * must be mirrored in the other. The static Create methods fill the fields each type needs and
 * stamp the current UTC ticks. Types with no dedicated branch (such as Broadcast and
 * ServerOffline) carry the Data string, while ClipboardStamp carries only its Timestamp.
 */
using System;
using System.IO;

namespace pelsaTia.Share
{
    public class UdpPackage
    {
        public PackageType Type { get; set; }
        /// <summary>
        /// Serialized only for types without their own branch, e.g. Broadcast and ServerOffline.
        /// </summary>
        public string Data { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// The server's resolution. CreateScreenFrame sets it to Width/Height when the caller
        /// passes 0.
        /// </summary>
        public int OriginalWidth { get; set; }
        public int OriginalHeight { get; set; }
        /// <summary>
        /// Sent with an Int32 length prefix. Null is written as length 0 and read back as an empty
        /// array, never null.
        /// </summary>
        public byte[] ScreenData { get; set; }
        public MouseAction MouseAction { get; set; }
        public MouseButton MouseButton { get; set; }
        public int MouseX { get; set; }
        public int MouseY { get; set; }
        public int MouseWheelDelta { get; set; }
        public KeyboardAction KeyboardAction { get; set; }
        public int KeyCode { get; set; }
        public int ScanCode { get; set; }
        public int Flags { get; set; }
        /// <summary>
        /// Null is written as an empty string, so it arrives as "" rather than null.
        /// </summary>
        public string KeyText { get; set; }
        public int ConfigTargetWidth { get; set; }
        public int ConfigTargetHeight { get; set; }
        public int ConfigFrameRate { get; set; }
        public int ConfigJPEGQuality { get; set; }
        public FileTransferStage FileStage { get; set; }
        public int FileTransferId { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public string FileSavePath { get; set; }
        public FileSaveTarget FileSaveTarget { get; set; }
        /// <summary>
        /// Shared by the Chunk stage of FileTransfer and by FileChunkAck.
        /// </summary>
        public long ChunkOffset { get; set; }
        public byte[] ChunkData { get; set; }
        public string BrowsePath { get; set; }
        public string[] BrowseDirs { get; set; }
        public string BrowseError { get; set; }
        public PowerAction PowerAction { get; set; }
        public string ClipboardText { get; set; }
        /// <summary>
        /// Always the last field on the wire, for every type. The factories set it to
        /// DateTime.UtcNow.Ticks, except CreateClipboardStamp, which stores the caller's value.
        /// </summary>
        public long Timestamp { get; set; }

        public byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                // The enum is byte-backed, so the type occupies exactly one byte at offset 0.
                writer.Write((byte)Type);

                if (Type == PackageType.ScreenFrame)
                {
                    writer.Write(Width);
                    writer.Write(Height);
                    writer.Write(OriginalWidth);
                    writer.Write(OriginalHeight);
                    // For example, a 1000-byte image writes the Int32 1000 followed by the 1000
                    // bytes. Null writes 0 and no bytes.
                    int len = ScreenData != null ? ScreenData.Length : 0;
                    writer.Write(len);
                    if (len > 0 && ScreenData != null) writer.Write(ScreenData);
                }
                else if (Type == PackageType.MouseEvent)
                {
                    // Enums go out as single bytes. A whole mouse packet is 23 bytes: type 1 +
                    // action 1 + button 1 + three Int32s 12 + timestamp 8.
                    writer.Write((byte)this.MouseAction);
                    writer.Write((byte)this.MouseButton);
                    writer.Write(MouseX);
                    writer.Write(MouseY);
                    writer.Write(MouseWheelDelta);
                }
                else if (Type == PackageType.KeyboardEvent)
                {
                    writer.Write((byte)this.KeyboardAction);
                    writer.Write(KeyCode);
                    writer.Write(ScanCode);
                    writer.Write(Flags);
                    // BinaryWriter writes strings as UTF-8 with a 7-bit-encoded length prefix,
                    // which ReadString expects on the other side.
                    writer.Write(KeyText ?? string.Empty);
                }
                else if (Type == PackageType.StreamMode)
                {
                    writer.Write(ConfigTargetWidth);
                    writer.Write(ConfigTargetHeight);
                    writer.Write(ConfigFrameRate);
                    writer.Write(ConfigJPEGQuality);
                }
                else if (Type == PackageType.FileTransfer)
                {
                    writer.Write((byte)FileStage);
                    writer.Write(FileTransferId);
                    // The Complete stage has no branch, so it carries only the stage byte and the
                    // transfer id.
                    if (FileStage == FileTransferStage.Meta)
                    {
                        writer.Write(FileName ?? string.Empty);
                        writer.Write(FileSize);
                        writer.Write(FileSavePath ?? string.Empty);
                        writer.Write((byte)FileSaveTarget);
                    }
                    else if (FileStage == FileTransferStage.Chunk)
                    {
                        writer.Write(ChunkOffset);
                        int len = ChunkData != null ? ChunkData.Length : 0;
                        writer.Write(len);
                        if (len > 0 && ChunkData != null) writer.Write(ChunkData);
                    }
                }
                else if (Type == PackageType.FileBrowse)
                {
                    writer.Write(BrowsePath ?? string.Empty);
                    int cnt = BrowseDirs != null ? BrowseDirs.Length : 0;
                    writer.Write(cnt);
                    // Null entries are written as empty strings, so the count always matches the
                    // number of strings that follow.
                    if (cnt > 0) foreach (var d in BrowseDirs) writer.Write(d ?? string.Empty);
                    writer.Write(BrowseError ?? string.Empty);
                }
                else if (Type == PackageType.PowerControl)
                {
                    writer.Write((byte)PowerAction);
                }
                else if (Type == PackageType.ConnectionReject || Type == PackageType.ConnectionApproved)
                {
                    // 无附加字段
                }
                else if (Type == PackageType.FileTransferAck)
                {
                    writer.Write(FileTransferId);
                }
                else if (Type == PackageType.FileChunkAck)
                {
                    writer.Write(FileTransferId);
                    writer.Write(ChunkOffset);
                }
                else if (Type == PackageType.Clipboard)
                {
                    writer.Write(ClipboardText ?? string.Empty);
                }
                else if (Type != PackageType.ClipboardStamp)
                {
                    writer.Write(Data ?? string.Empty);
                }

                writer.Write(Timestamp);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reads only the slice data[offset, offset + length). Position and Length below are
        /// relative to that slice. Properties that do not belong to the packet's type keep whatever
        /// values they had, so a reused instance can still hold fields from an earlier packet. A
        /// truncated packet throws EndOfStreamException.
        /// </summary>
        public void Deserialize(byte[] data, int offset, int length)
        {
            using (var ms = new MemoryStream(data, offset, length))
            using (var reader = new BinaryReader(ms))
            {
                // Any byte value is accepted. A value outside the enum falls through to the Data
                // branch.
                Type = (PackageType)reader.ReadByte();

                if (Type == PackageType.ScreenFrame)
                {
                    Width = reader.ReadInt32();
                    Height = reader.ReadInt32();
                    OriginalWidth = reader.ReadInt32();
                    OriginalHeight = reader.ReadInt32();
                    int len = reader.ReadInt32();
                    // The declared length is capped at the bytes left in the slice. For example, a
                    // length of 5000 with 3000 bytes remaining reads 3000, and the following
                    // Timestamp read then hits the end of the stream. A zero or negative length
                    // gives an empty array.
                    if (len > 0) ScreenData = reader.ReadBytes((int)Math.Min(len, ms.Length - ms.Position));
                    else ScreenData = new byte[0];
                }
                else if (Type == PackageType.MouseEvent)
                {
                    this.MouseAction = (MouseAction)reader.ReadByte();
                    this.MouseButton = (MouseButton)reader.ReadByte();
                    MouseX = reader.ReadInt32();
                    MouseY = reader.ReadInt32();
                    MouseWheelDelta = reader.ReadInt32();
                }
                else if (Type == PackageType.KeyboardEvent)
                {
                    this.KeyboardAction = (KeyboardAction)reader.ReadByte();
                    KeyCode = reader.ReadInt32();
                    ScanCode = reader.ReadInt32();
                    Flags = reader.ReadInt32();
                    KeyText = reader.ReadString();
                }
                else if (Type == PackageType.StreamMode)
                {
                    ConfigTargetWidth = reader.ReadInt32();
                    ConfigTargetHeight = reader.ReadInt32();
                    ConfigFrameRate = reader.ReadInt32();
                    ConfigJPEGQuality = reader.ReadInt32();
                }
                else if (Type == PackageType.FileTransfer)
                {
                    FileStage = (FileTransferStage)reader.ReadByte();
                    FileTransferId = reader.ReadInt32();
                    if (FileStage == FileTransferStage.Meta)
                    {
                        FileName = reader.ReadString();
                        FileSize = reader.ReadInt64();
                        FileSavePath = reader.ReadString();
                        FileSaveTarget = (FileSaveTarget)reader.ReadByte();
                    }
                    else if (FileStage == FileTransferStage.Chunk)
                    {
                        ChunkOffset = reader.ReadInt64();
                        int len = reader.ReadInt32();
                        // Same capping as for ScreenData: a negative or zero length gives an empty
                        // array.
                        if (len > 0) ChunkData = reader.ReadBytes((int)Math.Min(len, ms.Length - ms.Position));
                        else ChunkData = new byte[0];
                    }
                }
                else if (Type == PackageType.FileBrowse)
                {
                    BrowsePath = reader.ReadString();
                    int cnt = reader.ReadInt32();
                    // 每个目录名至少占 1 字节长度前缀，数量不可能超过剩余字节数
                    if (cnt < 0 || cnt > ms.Length - ms.Position)
                        throw new InvalidDataException("目录数量不正确");
                    BrowseDirs = new string[cnt];
                    for (int i = 0; i < cnt; i++) BrowseDirs[i] = reader.ReadString();
                    BrowseError = reader.ReadString();
                }
                else if (Type == PackageType.PowerControl)
                {
                    PowerAction = (PowerAction)reader.ReadByte();
                }
                else if (Type == PackageType.ConnectionReject || Type == PackageType.ConnectionApproved)
                {
                    // 无附加字段
                }
                else if (Type == PackageType.FileTransferAck)
                {
                    FileTransferId = reader.ReadInt32();
                }
                else if (Type == PackageType.FileChunkAck)
                {
                    FileTransferId = reader.ReadInt32();
                    ChunkOffset = reader.ReadInt64();
                }
                else if (Type == PackageType.Clipboard)
                {
                    ClipboardText = reader.ReadString();
                }
                else if (Type != PackageType.ClipboardStamp)
                {
                    // Mirrors the Serialize fallback: every type not handled above, except
                    // ClipboardStamp, carries one string here.
                    Data = reader.ReadString();
                }

                // Read last, matching the write order.
                Timestamp = reader.ReadInt64();
            }
        }

        public static UdpPackage CreateBroadcast(string serverInfo)
        {
            // serverInfo travels in Data, which the serializer's fallback branch writes as one
            // string.
            return new UdpPackage
            {
                Type = PackageType.Broadcast,
                Data = serverInfo,
                Timestamp = DateTime.UtcNow.Ticks
            };
        }

        /// <summary>Server 主动下线通知。</summary>
        public static UdpPackage CreateOffline(string serverInfo)
        {
            return new UdpPackage
            {
                Type = PackageType.ServerOffline,
                Data = serverInfo,
                Timestamp = DateTime.UtcNow.Ticks
            };
        }

        // originalWidth / originalHeight：服务端当前分辨率。0 时退化为等于 width / height。
        public static UdpPackage CreateScreenFrame(int width, int height, byte[] screenData, int originalWidth = 0, int originalHeight = 0)
        {
            // ScreenData is stored as given, so later changes to the caller's array show up in
            // this package until it is serialized.
            return new UdpPackage
            {
                Type = PackageType.ScreenFrame,
                Width = width,
                Height = height,
                ScreenData = screenData,
                OriginalWidth = originalWidth > 0 ? originalWidth : width,
                OriginalHeight = originalHeight > 0 ? originalHeight : height,
                Timestamp = DateTime.UtcNow.Ticks
            };
        }

        public static UdpPackage CreateMouseEvent(MouseAction action, MouseButton button, int x, int y, int wheelDelta = 0)
        {
            return new UdpPackage
            {
                Type = PackageType.MouseEvent,
                MouseAction = action,
                MouseButton = button,
                MouseX = x,
                MouseY = y,
                MouseWheelDelta = wheelDelta,
                Timestamp = DateTime.UtcNow.Ticks
            };
        }

        /// <summary>
        /// Every argument except action is optional. A null text is serialized as an empty string.
        /// </summary>
        public static UdpPackage CreateKeyboardEvent(KeyboardAction action, int keyCode = 0, int scanCode = 0, int flags = 0, string text = null)
        {
            return new UdpPackage
            {
                Type = PackageType.KeyboardEvent,
                KeyboardAction = action,
                KeyCode = keyCode,
                ScanCode = scanCode,
                Flags = flags,
                KeyText = text,
                Timestamp = DateTime.UtcNow.Ticks
            };
        }

        public static UdpPackage CreateStreamModeConfig(int targetWidth, int targetHeight, int frameRate, int jpegQuality)
        {
            return new UdpPackage
            {
                Type = PackageType.StreamMode,
                ConfigTargetWidth = targetWidth,
                ConfigTargetHeight = targetHeight,
                ConfigFrameRate = frameRate,
                ConfigJPEGQuality = jpegQuality,
                Timestamp = DateTime.UtcNow.Ticks
            };
        }

        public static UdpPackage CreateFileMeta(int transferId, string fileName, long fileSize, string savePath)
        {
            // This overload always uses FileSaveTarget.Path.
            return CreateFileMeta(transferId, fileName, fileSize, FileSaveTarget.Path, savePath);
        }

        public static UdpPackage CreateFileMeta(int transferId, string fileName, long fileSize, FileSaveTarget target, string savePath)
        {
            return new UdpPackage
            {
                Type = PackageType.FileTransfer,
                FileStage = FileTransferStage.Meta,
                FileTransferId = transferId,
                FileName = fileName ?? string.Empty,
                FileSize = fileSize,
                FileSaveTarget = target,
                FileSavePath = savePath ?? string.Empty,
                Timestamp = DateTime.UtcNow.Ticks
            };
        }

        public static UdpPackage CreateFileChunk(int transferId, long offset, byte[] chunkData)
        {
            // A null chunk becomes an empty array, which serializes as length 0.
            return new UdpPackage
            {
                Type = PackageType.FileTransfer,
                FileStage = FileTransferStage.Chunk,
                FileTransferId = transferId,
                ChunkOffset = offset,
                ChunkData = chunkData ?? new byte[0],
                Timestamp = DateTime.UtcNow.Ticks
            };
        }

        public static UdpPackage CreateFileComplete(int transferId)
        {
            // Carries only the stage and the transfer id on the wire.
            return new UdpPackage
            {
                Type = PackageType.FileTransfer,
                FileStage = FileTransferStage.Complete,
                FileTransferId = transferId,
                Timestamp = DateTime.UtcNow.Ticks
            };
        }

        public static UdpPackage CreateFileTransferAck(int transferId)
        {
            return new UdpPackage { Type = PackageType.FileTransferAck, FileTransferId = transferId, Timestamp = DateTime.UtcNow.Ticks };
        }

        public static UdpPackage CreateFileChunkAck(int transferId, long offset)
        {
            return new UdpPackage { Type = PackageType.FileChunkAck, FileTransferId = transferId, ChunkOffset = offset, Timestamp = DateTime.UtcNow.Ticks };
        }

        public static UdpPackage CreateFileBrowseRequest(string path)
        {
            // BrowseDirs stays null here, which serializes as count 0, and BrowseError as an empty
            // string. A request and a response therefore share one wire layout.
            return new UdpPackage { Type = PackageType.FileBrowse, BrowsePath = path ?? string.Empty, Timestamp = DateTime.UtcNow.Ticks };
        }

        public static UdpPackage CreateFileBrowseResponse(string path, string[] dirs, string error = null)
        {
            // Null arguments are replaced with empty values so the response always serializes
            // fully.
            return new UdpPackage { Type = PackageType.FileBrowse, BrowsePath = path ?? string.Empty, BrowseDirs = dirs ?? new string[0], BrowseError = error ?? string.Empty, Timestamp = DateTime.UtcNow.Ticks };
        }

        public static UdpPackage CreatePowerControlRequest(PowerAction action)
        {
            return new UdpPackage { Type = PackageType.PowerControl, PowerAction = action, Timestamp = DateTime.UtcNow.Ticks };
        }

        public static UdpPackage CreateClipboard(string text)
        {
            return new UdpPackage { Type = PackageType.Clipboard, ClipboardText = text ?? string.Empty, Timestamp = DateTime.UtcNow.Ticks };
        }
        public static UdpPackage CreateClipboardStamp(long stamp)
        {
            // Takes no UtcNow value: the timestamp itself is the payload, and it is the only field
            // serialized after the type byte.
            return new UdpPackage { Type = PackageType.ClipboardStamp, Timestamp = stamp };
        }
    }
}
