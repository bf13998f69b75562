/*
 * A memory stream whose dispose calls only rewind it to the start, so its bytes stay open and
 * readable afterwards.
 */
using System.IO;

namespace LiveryLink;


sealed class NeverClosingMemoryStream : MemoryStream
{
    protected override void Dispose(bool disposing)
    {
        this.Seek(0, SeekOrigin.Begin);
        // Don't dispose
    }

    public override ValueTask DisposeAsync()
    {
        this.Seek(0, SeekOrigin.Begin);
        // Don't dispose
        return default;
    }
}
