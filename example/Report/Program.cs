/// <summary>
/// Console host that prints the plain-text diagnostic report to standard output.
/// </summary>
class Program
{
    static void Main()
    {
        System.Console.WriteLine(VALRELIO.Runtime.Diagnostics.DiagnosticReportManager.DiagnosticReportString());
    }
}
