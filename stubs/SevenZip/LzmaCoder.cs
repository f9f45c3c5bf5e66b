// Stand-in for the part of the vendored LZMA SDK that the first commit lacks: the LZMA Encoder and Decoder,
// handing the coding on to SharpCompress. The stream layout (5 property bytes, then raw LZMA data) is the SDK's.
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip.Compression.LZMA
{
    public class Encoder
    {
        readonly LzmaEncoderProperties mProperties = LzmaEncoderProperties.Default;

        public void WriteCoderProperties(Stream outStream)
        {
            using (var lzma = new LzmaStream(mProperties, false, Stream.Null))
            {
                outStream.Write(lzma.Properties, 0, lzma.Properties.Length);
            }
        }

        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
        {
            using (var lzma = new LzmaStream(mProperties, false, outStream))
            {
                inStream.CopyTo(lzma);
            }
        }
    }

    public class Decoder
    {
        readonly SharpCompress.Compressors.LZMA.Decoder mDecoder = new SharpCompress.Compressors.LZMA.Decoder();

        public void SetDecoderProperties(byte[] properties)
        {
            mDecoder.SetDecoderProperties(properties);
        }

        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
        {
            mDecoder.Code(inStream, outStream, inSize, outSize, null);
        }
    }
}
