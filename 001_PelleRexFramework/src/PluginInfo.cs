namespace PelleRex.Framework
{
    /// <summary>框架本身的名字与版本（两个插件共用同一份框架程序集）。</summary>
    public static class PluginInfo
    {
        public const string Guid = "PelleRex.Framework";
        public const string Version = "0.2.39";
    }
}
