/*
 * Writes an AVI file in three stages that must run in order. The constructor writes every header
 * with zero placeholders and records where each placeholder sits. AddFrame appends frame chunks
 * and records their offsets and sizes. Complete appends the idx1 index and seeks back to fill in
 * sizes, frame counts and buffer sizes. Complete only flushes, so Dispose must still be called;
 * disposing without Complete leaves the placeholders at zero.
 */
using System.Text;

namespace anjianjingling.Capture;

// Minimal MJPG AVI writer: writes frames as JPEG chunks, patches header sizes on complete.
internal sealed class AviWriter : IDisposable
{
    private readonly FileStream _fs;
    private readonly int _w, _h, _fps;
    /// <summary>
    /// Stream positions of placeholder fields that Complete overwrites through PatchU32.
    /// </summary>
    private long _riffSizePos, _moviSizePos, _moviDataStart;
    private long _avihFramesPos, _strhLengthPos, _avihMaxBytesPos, _avihBufPos, _strhBufPos;
    private int _frames = 0;
    private long _maxBytes = 0;
    private readonly List<(long offset, int size)> _index = new();

    public AviWriter(string path, int width, int height, int fps)
    {
        _w = width; _h = height; _fps = fps;
        _fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
        WriteHeader();
    }

    private void W(string s) => _fs.Write(Encoding.ASCII.GetBytes(s));
    /// <summary>
    /// BitConverter uses machine byte order, so these values come out little-endian, as AVI
    /// requires, on little-endian hosts.
    /// </summary>
    private void W(int v) => _fs.Write(BitConverter.GetBytes(v));
    private void W(uint v) => _fs.Write(BitConverter.GetBytes(v));
    private void W(short v) => _fs.Write(BitConverter.GetBytes(v));

    private void WriteHeader()
    {
        W("RIFF"); _riffSizePos = _fs.Position; W(0);
        W("AVI ");

        // 192 = 4 ("hdrl") + 64 (avih header and body) + 124 (8-byte strl LIST header plus its 116
        // bytes). 116 = 4 ("strl") + 64 (strh) + 48 (strf).
        W("LIST"); W(192); W("hdrl");
        W("avih"); W(56);
        // Microseconds per frame, e.g. 30 fps gives 33333. An fps of 0 throws
        // DivideByZeroException here.
        W(1_000_000 / _fps); _avihMaxBytesPos = _fs.Position; W(0); W(0);
        // 0x10 is the AVI flag that marks the file as having an idx1 index.
        W(0x10); _avihFramesPos = _fs.Position; W(0); W(0); W(1);
        _avihBufPos = _fs.Position; W(0);
        W(_w); W(_h); W(0); W(0); W(0); W(0);

        W("LIST"); W(116); W("strl");
        W("strh"); W(56);
        // Scale 1 and rate _fps, so the frame rate rate/scale equals fps.
        W("vids"); W("MJPG"); W(0); W((short)0); W((short)0); W(0); W(1); W(_fps); W(0);
        _strhLengthPos = _fs.Position; W(0);
        _strhBufPos = _fs.Position; W(0);
        W(-1); W(0); W((short)0); W((short)0); W((short)_w); W((short)_h);

        // strf is a 40-byte BITMAPINFOHEADER: one plane, 24 bits, MJPG compression, image size
        // w*h*3.
        W("strf"); W(40); W(40); W(_w); W(_h); W((short)1); W((short)24);
        W("MJPG"); W(_w * _h * 3); W(0); W(0); W(0); W(0);

        W("LIST"); _moviSizePos = _fs.Position; W(0);
        _moviDataStart = _fs.Position; W("movi");   // idx1 偏移从 'movi' 标记算起（首帧为 4）
    }

    public void AddFrame(byte[] jpeg)
    {
        long chunkOffset = _fs.Position;
        W("00dc"); W(jpeg.Length);
        _fs.Write(jpeg);
        // RIFF chunks must start on even offsets, so an odd frame gets one pad byte, e.g. 1001
        // bytes of data plus 1. The size field keeps the unpadded 1001.
        if ((jpeg.Length & 1) == 1) _fs.WriteByte(0);
        _index.Add((chunkOffset - _moviDataStart, jpeg.Length));
        _frames++;
        if (jpeg.Length > _maxBytes) _maxBytes = jpeg.Length;
    }

    public void Complete()
    {
        // idx1 chunk
        long idxPos = _fs.Position;
        // The movi LIST size counts everything after its own size field up to where idx1 starts.
        long moviListSize = idxPos - _moviSizePos - 4;
        W("idx1"); W(_index.Count * 16);
        foreach (var (offset, size) in _index)
        {
            // Each entry has 0x10, the keyframe flag, since every JPEG frame stands alone.
            W("00dc"); W(0x10); W((int)offset); W(size);
        }
        long endPos = _fs.Position;

        // The RIFF size excludes the 8 bytes of "RIFF" and the size field itself.
        PatchU32(_riffSizePos, (int)(endPos - 8));
        PatchU32(_moviSizePos, (int)moviListSize);
        PatchU32(_avihFramesPos, _frames);
        PatchU32(_strhLengthPos, _frames);
        // Estimates max bytes per second as the largest frame size times fps.
        PatchU32(_avihMaxBytesPos, (int)(_maxBytes * _fps));
        PatchU32(_avihBufPos, (int)_maxBytes);
        PatchU32(_strhBufPos, (int)_maxBytes);

        _fs.Flush();
    }

    public void Dispose() => _fs.Dispose();

    private void PatchU32(long pos, int val)
    {
        long save = _fs.Position;
        _fs.Position = pos;
        _fs.Write(BitConverter.GetBytes(val));
        _fs.Position = save;
    }
}
