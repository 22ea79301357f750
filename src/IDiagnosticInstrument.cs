namespace VALRELIO.Runtime.Diagnostics
{
    /// <summary>
    /// 诊断工具的接口
    /// </summary>
    public interface IDiagnosticInstrument
    {
        /// <summary>
        /// 对象的检测结果
        /// </summary>
        /// <returns></returns>
        DiagnositcResult ReportResult();
        /// <summary>
        /// 获取检测顺序
        /// </summary>
        int Priority { get; }
    }
}
