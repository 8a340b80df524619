using Sellelix.Core;

namespace Sellelix.Tests;

/// <summary>
/// Points AppPaths.Root at a fresh temp folder for one test and back afterwards. AppPaths.Root is
/// process-wide, so every class built on this one belongs to the "AppPaths" collection.
/// </summary>
public abstract class TempAppRoot : IDisposable
{
    private readonly string _old = AppPaths.Root;

    protected TempAppRoot() => AppPaths.Root = Directory.CreateTempSubdirectory("sellelix-").FullName;

    public void Dispose()
    {
        var root = AppPaths.Root;
        AppPaths.Root = _old;
        try { Directory.Delete(root, true); } catch { }
    }
}
