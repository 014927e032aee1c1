/*
 * Converts between packed 32-bit BGRA pixels and NV12 using integer fixed-point arithmetic. NV12
 * here is a full-size 8-bit luma plane followed by an interleaved U/V plane with half the rows and
 * one pair per two columns. BgraToNv12 and Nv12ToBgra are the entry points. Each checks CPU
 * support and width, then picks a vectorised or a scalar routine; both routines compute the same
 * numbers. On the forward path only luma is vectorised, and both routines finish with the same
 * scalar chroma pass. Callers own every buffer, and nothing here checks sizes or allocates on the
 * heap.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace BranoMex.Services.Capture
{
    internal static class ColorConversion
    {
        // BT.601 integer fixed-point coefficients. The scalar versions are the reference.
        // The SIMD versions are used when SSSE3/SSE4.1 are available; otherwise the scalar
        // path is the fallback.

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static byte ClampByte(int v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);

        /// <summary>
        /// Source rows are srcStride bytes apart, and only the first cropW pixels of the first
        /// cropH rows are read, so a top-left crop of a larger image works. The alpha byte is never
        /// read. dst must hold cropW*cropH luma bytes plus one chroma row of cropW bytes for every
        /// two source rows. For example, 1920x1080 needs 2,073,600 + 540*1920 = 3,110,400 bytes.
        /// </summary>
        public static unsafe void BgraToNv12(byte* src, int srcStride, byte* dst, int cropW, int cropH)
        {
            int yPlaneSize = cropW * cropH;
            byte* yPlane = dst;
            // The UV plane starts directly after the luma plane with no padding between them.
            byte* uvPlane = dst + yPlaneSize;

            // Below 16 columns no full 16-pixel block exists and the vector loop would do nothing.
            // SSSE3 supplies the byte shuffle and SSE4.1 the byte-to-short widening used by
            // ComputeLuma16.
            if (Ssse3.IsSupported && Sse41.IsSupported && cropW >= 16)
                BgraToNv12Simd(src, srcStride, yPlane, uvPlane, cropW, cropH);
            else
                BgraToNv12Scalar(src, srcStride, yPlane, uvPlane, cropW, cropH);
        }

        private static unsafe void BgraToNv12Scalar(byte* src, int srcStride, byte* yPlane, byte* uvPlane, int cropW, int cropH)
        {
            for (int y = 0; y < cropH; y++)
            {
                byte* srcRow = src + y * srcStride;
                byte* yOut = yPlane + y * cropW;
                for (int x = 0; x < cropW; x++)
                {
                    int px = x * 4;
                    int b = srcRow[px];
                    int g = srcRow[px + 1];
                    int r = srcRow[px + 2];
                    // The weights 77+150+29 sum to 256, so the shift by 8 is a division by the
                    // weight total. White gives 65280>>8 = 255 and black gives 0, with no 16
                    // offset, so the output spans the full 0-255 range. The sum is never negative
                    // or above 65280, so the clamp never changes the value.
                    yOut[x] = ClampByte((77 * r + 150 * g + 29 * b) >> 8);
                }
            }
            BgraToNv12ChromaScalar(src, srcStride, uvPlane, cropW, cropH);
        }

        /// <summary>
        /// Emits one U,V pair for each 2x2 block, taken from the block's top-left pixel only (even
        /// row, even column). The odd row and odd column are not averaged in.
        /// </summary>
        private static unsafe void BgraToNv12ChromaScalar(byte* src, int srcStride, byte* uvPlane, int cropW, int cropH)
        {
            for (int y = 0; y < cropH; y += 2)
            {
                byte* srcRow = src + y * srcStride;
                // cropW/2 pairs of two bytes each make a chroma row exactly cropW bytes long, so
                // the plane's stride equals the luma width.
                byte* uvOut = uvPlane + (y / 2) * cropW;
                for (int x = 0; x < cropW; x += 2)
                {
                    int px = x * 4;
                    int b = srcRow[px];
                    int g = srcRow[px + 1];
                    int r = srcRow[px + 2];
                    // Each coefficient row sums to zero, so any grey (r=g=b) gives U=V=128. For
                    // pure blue (b=255, r=g=0): u = (127*255)>>8 + 128 = 126+128 = 254. v =
                    // (-21*255)>>8 + 128; the arithmetic shift rounds -5355/256 down to -21,
                    // giving 107.
                    int u = ClampByte(((-43 * r - 84 * g + 127 * b) >> 8) + 128);
                    int v = ClampByte(((127 * r - 106 * g - 21 * b) >> 8) + 128);
                    // U goes to the even byte and V to the odd byte of each pair.
                    uvOut[x] = (byte)u;
                    uvOut[x + 1] = (byte)v;
                }
            }
        }

        private static unsafe void BgraToNv12Simd(byte* src, int srcStride, byte* yPlane, byte* uvPlane, int cropW, int cropH)
        {
            // For example, cropW 1366 gives 1360 columns in 16-pixel blocks and 6 left to the
            // scalar tail.
            int cropWAligned = cropW - (cropW % 16);

            // PSHUFB masks: gather bytes [p,p+4,p+8,p+12] (B), [p+1,p+5,...] (G), [p+2,p+6,...] (R) for 4
            // consecutive 4-byte pixels; indices of 128 have the high bit set and zero the remaining bytes.

            Vector128<byte> maskB = Vector128.Create(
                (byte)0, 4, 8, 12, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128);
            Vector128<byte> maskG = Vector128.Create(
                (byte)1, 5, 9, 13, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128);
            Vector128<byte> maskR = Vector128.Create(
                (byte)2, 6, 10, 14, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128);

            // Planar scratch for one 16-pixel block, allocated once per call outside the loops.
            // After the gather, bOut[i], gOut[i] and rOut[i] hold pixel x+i.
            byte* bOut = stackalloc byte[16];
            byte* gOut = stackalloc byte[16];
            byte* rOut = stackalloc byte[16];

            for (int y = 0; y < cropH; y++)
            {
                byte* srcRow = src + y * srcStride;
                byte* yOut = yPlane + y * cropW;
                int x = 0;
                for (; x < cropWAligned; x += 16)
                {
                    // Each 16-byte load covers four BGRA pixels. Each shuffle pulls one channel's
                    // four bytes into the low 32 bits, which are stored as a single int into slots
                    // b*4 to b*4+3.
                    for (int b = 0; b < 4; b++)
                    {
                        // Reads bytes (x+b*4)*4 to (x+b*4)*4+15, which stay within the cropW*4 row
                        // bytes because x is below cropWAligned.
                        Vector128<byte> pix = Sse2.LoadVector128(srcRow + (x + b * 4) * 4);
                        *(int*)(bOut + b * 4) = (int)Vector128.ToScalar(Vector128.AsUInt32(Ssse3.Shuffle(pix, maskB)));
                        *(int*)(gOut + b * 4) = (int)Vector128.ToScalar(Vector128.AsUInt32(Ssse3.Shuffle(pix, maskG)));
                        *(int*)(rOut + b * 4) = (int)Vector128.ToScalar(Vector128.AsUInt32(Ssse3.Shuffle(pix, maskR)));
                    }

                    // Writes the 16 luma bytes yOut[x] to yOut[x+15].
                    ComputeLuma16(bOut, gOut, rOut, yOut + x);
                }
                // scalar tail
                for (; x < cropW; x++)
                {
                    int px = x * 4;
                    int b = srcRow[px], g = srcRow[px + 1], r = srcRow[px + 2];
                    yOut[x] = ClampByte((77 * r + 150 * g + 29 * b) >> 8);
                }
            }
            BgraToNv12ChromaScalar(src, srcStride, uvPlane, cropW, cropH);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe void ComputeLuma16(byte* b, byte* g, byte* r, byte* yOut)
        {
            // Coefficient pairs follow the interleaving: 29 and 150 line up with (b,g), and 77 and
            // 0 with (r, zero padding).
            Vector128<short> bgCoeff = Vector128.Create((short)29, (short)150, 29, 150, 29, 150, 29, 150);
            Vector128<short> rCoeff = Vector128.Create((short)77, (short)0, 77, 0, 77, 0, 77, 0);

            Vector128<short> bLo = Sse41.ConvertToVector128Int16(b);
            Vector128<short> bHi = Sse41.ConvertToVector128Int16(b + 8);
            Vector128<short> gLo = Sse41.ConvertToVector128Int16(g);
            Vector128<short> gHi = Sse41.ConvertToVector128Int16(g + 8);
            Vector128<short> rLo = Sse41.ConvertToVector128Int16(r);
            Vector128<short> rHi = Sse41.ConvertToVector128Int16(r + 8);

            ComputeLumaQuad(Sse2.UnpackLow(bLo, gLo), Sse2.UnpackLow(rLo, Vector128<short>.Zero), bgCoeff, rCoeff, yOut, 0);
            ComputeLumaQuad(Sse2.UnpackHigh(bLo, gLo), Sse2.UnpackHigh(rLo, Vector128<short>.Zero), bgCoeff, rCoeff, yOut, 4);
            ComputeLumaQuad(Sse2.UnpackLow(bHi, gHi), Sse2.UnpackLow(rHi, Vector128<short>.Zero), bgCoeff, rCoeff, yOut, 8);
            ComputeLumaQuad(Sse2.UnpackHigh(bHi, gHi), Sse2.UnpackHigh(rHi, Vector128<short>.Zero), bgCoeff, rCoeff, yOut, 12);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe void ComputeLumaQuad(Vector128<short> bg, Vector128<short> r0,
            Vector128<short> bgCoeff, Vector128<short> rCoeff, byte* yOut, int outOffset)
        {
            // MultiplyAddAdjacent multiplies the 16-bit pairs and adds each adjacent product into
            // 32 bits. The first gives 29*b+150*g per pixel and the second 77*r, so their sum is
            // the scalar formula, at most 65280.
            Vector128<int> dotBG = Sse2.MultiplyAddAdjacent(bg, bgCoeff);
            Vector128<int> dotR = Sse2.MultiplyAddAdjacent(r0, rCoeff);
            Vector128<int> sum = Sse2.Add(dotBG, dotR);
            Vector128<int> shifted = Sse2.ShiftRightArithmetic(sum, 8);
            // After the shift every lane is 0-255, so both saturating packs pass the values
            // through unchanged. The four bytes repeat across the vector, and only the low four
            // are used.
            Vector128<short> packed16 = Sse2.PackSignedSaturate(shifted, shifted);
            Vector128<byte> y4 = Sse2.PackUnsignedSaturate(packed16, packed16);

            // Stores exactly four luma bytes as one unaligned 32-bit write.
            uint val = Vector128.ToScalar(Vector128.AsUInt32(y4));
            *(int*)(yOut + outOffset) = (int)val;
        }

        /// <summary>
        /// Both planes use a row stride of width bytes, and UV row row/2 serves output rows row and
        /// row+1. dst receives width*height*4 tightly packed bytes with alpha set to 255. A width
        /// of at least 4 gives the vector path one full group.
        /// </summary>
        public static unsafe void Nv12ToBgra(byte* yPlane, byte* uvPlane, int width, int height, byte* dst)
        {
            if (Sse41.IsSupported && width >= 4)
                Nv12ToBgraSimd(yPlane, uvPlane, width, height, dst);
            else
                Nv12ToBgraScalar(yPlane, uvPlane, width, height, dst);
        }

        private static unsafe void Nv12ToBgraScalar(byte* yPlane, byte* uvPlane, int width, int height, byte* dst)
        {
            for (int row = 0; row < height; row++)
            {
                byte* yRow = yPlane + row * width;
                byte* uvRow = uvPlane + (row / 2) * width;
                byte* dstRow = dst + row * width * 4;
                for (int col = 0; col < width; col++)
                {
                    byte y = yRow[col];
                    // Columns 2k and 2k+1 share the pair at byte 2k; U and V are re-centred from
                    // 128 to signed values.
                    int u = uvRow[(col / 2) * 2] - 128;
                    int v = uvRow[(col / 2) * 2 + 1] - 128;
                    // The constants are 16.16 fixed point: 91881, 22554, 46802 and 116130 divided
                    // by 65536 are about 1.402, 0.344, 0.714 and 1.772. For example, v = 100 gives
                    // 9188100>>16 = 140, so red becomes y+140 before clamping.
                    int r = ClampByte(y + (((91881 * v)) >> 16));
                    int g = ClampByte(y - (((22554 * u + 46802 * v)) >> 16));
                    int b = ClampByte(y + (((116130 * u)) >> 16));
                    int i4 = col * 4;
                    dstRow[i4] = (byte)b;
                    dstRow[i4 + 1] = (byte)g;
                    dstRow[i4 + 2] = (byte)r;
                    dstRow[i4 + 3] = 255;
                }
            }
        }

        private static unsafe void Nv12ToBgraSimd(byte* yPlane, byte* uvPlane, int width, int height, byte* dst)
        {
            // For example, width 1366 gives 1364 pixels in groups of four and 2 for the tail loop.
            int widthAligned = width - (width % 4);

            Vector128<int> coefV = Vector128.Create(91881);
            Vector128<int> coefU = Vector128.Create(22554);
            Vector128<int> coefV2 = Vector128.Create(46802);
            Vector128<int> coefU2 = Vector128.Create(116130);
            Vector128<int> c255 = Vector128.Create(255);
            Vector128<int> c0 = Vector128<int>.Zero;

            // Stack scratch for gathering four pixels. Two neighbouring pixels read the same
            // chroma pair, so the values are gathered one by one rather than loaded directly.
            int* yArr = stackalloc int[4];
            int* uArr = stackalloc int[4];
            int* vArr = stackalloc int[4];
            int* outB = stackalloc int[4];
            int* outG = stackalloc int[4];
            int* outR = stackalloc int[4];

            for (int row = 0; row < height; row++)
            {
                byte* yRow = yPlane + row * width;
                byte* uvRow = uvPlane + (row / 2) * width;
                byte* dstRow = dst + row * width * 4;
                int x = 0;
                for (; x < widthAligned; x += 4)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        yArr[i] = yRow[x + i];
                        uArr[i] = uvRow[(x + i) / 2 * 2] - 128;
                        vArr[i] = uvRow[(x + i) / 2 * 2 + 1] - 128;
                    }

                    Vector128<int> yv = Sse2.LoadVector128(yArr);
                    Vector128<int> uv = Sse2.LoadVector128(uArr);
                    Vector128<int> vv = Sse2.LoadVector128(vArr);

                    // MultiplyLow keeps the low 32 bits of each product. The largest magnitude,
                    // 116130*128 = 14,864,640, fits, so the results match the scalar ints.
                    Vector128<int> rr = Sse2.Add(yv, Sse2.ShiftRightArithmetic(Sse41.MultiplyLow(coefV, vv), 16));
                    Vector128<int> gg = Sse2.Subtract(yv, Sse2.ShiftRightArithmetic(
                        Sse2.Add(Sse41.MultiplyLow(coefU, uv), Sse41.MultiplyLow(coefV2, vv)), 16));
                    Vector128<int> bb = Sse2.Add(yv, Sse2.ShiftRightArithmetic(Sse41.MultiplyLow(coefU2, uv), 16));

                    // Clamping with Max then Min to 0-255 gives the same result as ClampByte in
                    // the scalar path.
                    rr = Sse41.Min(Sse41.Max(rr, c0), c255);
                    gg = Sse41.Min(Sse41.Max(gg, c0), c255);
                    bb = Sse41.Min(Sse41.Max(bb, c0), c255);

                    Sse2.Store(outB, bb);
                    Sse2.Store(outG, gg);
                    Sse2.Store(outR, rr);

                    // Scatters the clamped ints into BGRA order, writing an opaque alpha.
                    for (int i = 0; i < 4; i++)
                    {
                        int i4 = (x + i) * 4;
                        dstRow[i4] = (byte)outB[i];
                        dstRow[i4 + 1] = (byte)outG[i];
                        dstRow[i4 + 2] = (byte)outR[i];
                        dstRow[i4 + 3] = 255;
                    }
                }
                // The remainder below a full group of four uses the scalar formulas unchanged.
                for (; x < width; x++)
                {
                    byte y = yRow[x];
                    int u = uvRow[(x / 2) * 2] - 128;
                    int v = uvRow[(x / 2) * 2 + 1] - 128;
                    int r = ClampByte(y + (((91881 * v)) >> 16));
                    int g = ClampByte(y - (((22554 * u + 46802 * v)) >> 16));
                    int b = ClampByte(y + (((116130 * u)) >> 16));
                    int i4 = x * 4;
                    dstRow[i4] = (byte)b;
                    dstRow[i4 + 1] = (byte)g;
                    dstRow[i4 + 2] = (byte)r;
                    dstRow[i4 + 3] = 255;
                }
            }
        }
    }
}
