// Placeholder for the resource protection runtime (ResourceDecoder) that DravoVo's EmbeddedAssemblies reads its
// embedded assemblies through. That runtime isn't in the tree and, by the owner's rule, nothing is decoded here:
// this reports that nothing is embedded. The resource name it leads to matches no resource, so the resolver
// supplies no assembly and the program loads its assemblies from its folder; reading through it fails.
using System;
using System.IO;

namespace ResourceProtection
{
    public static class ResourceDecoder
    {
        public static byte[] ComputeHash(byte[] data) => new byte[0];

        public class DecompressionStream : Stream
        {
            private readonly Stream baseStream;

            public DecompressionStream(Stream baseStream) => this.baseStream = baseStream;

            public Stream GetBaseStream() => baseStream;

            public override int Read(byte[] buffer, int offset, int count) =>
                throw new NotSupportedException("No assembly is embedded in this build.");

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }
}
