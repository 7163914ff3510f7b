/*
 * Resolves absolute paths to the GST template files under the install root, and throws a directory
 * or file exception as soon as the folder or the requested file is absent.
 */
using System.IO;

namespace ObtaVex.Services.GSTReturns;

/// <summary>Official government filing templates under <c>Config/GST/Templates/</c>.</summary>
public static class GstTemplatePaths
{
    public const string Gstr1Template = "GSTR1_Excel_Workbook_Template_V2.2.xlsx";
    public const string Gstr3BTemplate = "GSTR3B_Excel_Utility_V5.8.xlsm";
    public const string Gstr2Template = "GSTR2_Excel_Workbook_TemplateNew_V1.1.xlsx";
    public const string Gstr4AnnualTemplate = "GSTR_4_Annual_Offline_Utility(v4.2).xlsm";
    public const string Gstr4QuarterlyTemplate = "GSTR_4_Offline_Utility_v3.3.xls";
    public const string Gstr9Template = "GSTR-9 Offline Tool (v2.1).xlsm";

    public static string GetTemplatesDirectory()
    {
        var dir = Path.Combine(SharedInstallPaths.GetInstallRootDirectory(), "Config", "GST", "Templates");
        if (!Directory.Exists(dir))
            throw new DirectoryNotFoundException($"GST templates folder not found: {dir}");
        return dir;
    }

    public static string GetTemplatePath(string fileName)
    {
        // Each call checks the folder again through GetTemplatesDirectory before it checks the
        // file, so a missing folder raises DirectoryNotFoundException rather than a file error.
        var path = Path.Combine(GetTemplatesDirectory(), fileName);
        if (!File.Exists(path))
            throw new FileNotFoundException($"GST template not found: {path}. Download from gst.gov.in and place under Config/GST/Templates.");
        return path;
    }
}
