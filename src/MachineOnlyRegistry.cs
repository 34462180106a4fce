namespace RalleTec.Lock;

// Machine-hive access for restore, when no player hive is involved: the same allowlisted,
// link-refusing path as WinRegistry, with every user-hive op refused.
internal sealed class MachineOnlyRegistry : IRegistry
{
    private readonly WinRegistry inner = new("", new NoSessions());

    public object? Read(Op op) => inner.Read(MachineOnly(op));

    public void Set(Op op) => inner.Set(MachineOnly(op));

    public void Delete(Op op) => inner.Delete(MachineOnly(op));

    public IDisposable EnterHive() => HiveLease.None;

    private static Op MachineOnly(Op op) =>
        op.Hive == "machine" ? op : throw new InvalidOperationException("user hive is not available to the machine-only registry");
}
