namespace LorneRo.Teacher.Core;

/// <summary>应用常量定义</summary>
public static class AppConstants
{
    /// <summary>主程序单实例互斥体名称</summary>
    public const string SingleInstanceMutexName = "SolveNo.WhiteBoard.Teacher";

    /// <summary>更新器单实例互斥体名称</summary>
    public const string UpdaterMutexName = "SolveNo.WhiteBoard.Teacher.Updater";

    /// <summary>应用品牌标识</summary>
    public const string Brand = "NorvoTixTeacher";

    /// <summary>注册表公司名称</summary>
    public const string RegistryCompany = "耀日科技";

    /// <summary>注册表产品名称</summary>
    public const string RegistryProduct = "耀白板教师端";

    /// <summary>LocalMachine 注册表路径</summary>
    public const string RegistryPathX64 = @"SOFTWARE\耀日科技\耀白板教师端";

    /// <summary>CurrentUser 注册表路径</summary>
    public const string RegistryPathUser = @"SOFTWARE\耀日科技\耀白板教师端";
}
