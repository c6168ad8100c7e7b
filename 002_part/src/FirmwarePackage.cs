using System;

internal sealed class FirmwarePackage {
    internal string Path, Hash, Version, Model, Current, Fingerprint, Serial;
    internal int ProductId;
    internal object Parts;
}
