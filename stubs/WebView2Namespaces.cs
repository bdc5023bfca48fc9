// Stand-in for the Microsoft.Web.WebView2 package's namespaces: ComputeV1/Program.cs (which also
// holds WorkloadProgress and WorkloadCalibration) names them in its usings and uses no member of
// them. The WebView2 stand-in for the main window fills them; this file only lets them resolve.
namespace Microsoft.Web.WebView2.Core { }
namespace Microsoft.Web.WebView2.WinForms { }
