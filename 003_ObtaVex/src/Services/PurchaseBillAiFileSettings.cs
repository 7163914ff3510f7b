/*
 * Mutable settings holder with an API key, an enabled flag that defaults to true, and a model name
 * with a preset default.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace ObtaVex.Services
{
    public sealed class PurchaseBillAiFileSettings
    {
        /// <summary>
        /// With no initializer, this stays null until assigned.
        /// </summary>
        public string ApiKey { get; set; }
        public bool Enabled { get; set; } = true;
        public string Model { get; set; } = "openrouter/free";
    }
}
