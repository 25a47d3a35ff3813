namespace QuabeVik.App.Services
{
    /// <summary>远端游戏列表中的一项：特效包 / MOD 包的版本、下载地址与校验值，安装方式，操作说明地址，可执行文件名与封面图地址。</summary>
    public record GameInfo(
        int AppId, string Name,
        int EffVersion, string EffUrl, string EffMd5,
        int ModVersion, string ModUrl, string ModMd5,
        bool InstallOneClick, bool InstallManual,
        string GuideUrl, string Executable, string ImageUrl);
}
