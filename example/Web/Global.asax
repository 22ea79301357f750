<%@ Application Language="C#" %>
<script runat="server">
    // The host application's part: the runtime counts as started, and the last error is kept
    // for ReportHandler.
    void Application_Start(object sender, EventArgs e)
    {
        VALRELIO.Runtime.Core.RuntimeManager.IsStarted = true;
    }

    void Application_Error(object sender, EventArgs e)
    {
        Application["LastError"] = Server.GetLastError();
    }
</script>
