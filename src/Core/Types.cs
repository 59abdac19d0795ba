namespace DeskTwin.Core
{
    /// <summary>インストールの実体。</summary>
    public enum InstallKind { Squirrel, StoreAlias, StoreOnly, None }

    /// <summary>保存先。</summary>
    public enum TwinMode { Isolated, Shared }
}
