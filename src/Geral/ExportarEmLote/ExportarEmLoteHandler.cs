/*
 * Runs the batch export inside Revit's API context when its external event fires. The caller fills
 * SheetsToExport and Config beforehand. Execute rebuilds Results, makes sure the output folders
 * exist, and then walks the selected sheets in list order. For each sheet it builds one base name
 * and exports DWG before PDF when both are on. Each export yields its own ExportResult, and
 * failures are caught per file so one bad sheet does not stop the rest. OnCompleted is invoked at
 * the end, including on the early return when the root folder cannot be created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElviRel.Utils;

namespace ElviRel.Comandos.Geral.ExportarEmLote
{
    public class ExportarEmLoteHandler : IExternalEventHandler
    {
        public List<SheetItem> SheetsToExport { get; set; } = new List<SheetItem>();
        public ExportOptions Config { get; set; } = new ExportOptions();
        public List<ExportResult> Results { get; private set; } = new List<ExportResult>();
        public Action OnCompleted { get; set; }

        public void Execute(UIApplication app)
        {
            Document doc = app.ActiveUIDocument.Document;
            // A fresh list is made on each run, so results from an earlier export never mix with
            // this one. A reference taken before Execute still points to the old list.
            Results = new List<ExportResult>();
            string pastaRaiz = Config.OutputFolder;
            try
            {
                Directory.CreateDirectory(pastaRaiz);
            }
            catch (Exception ex)
            {
                // This lone result carries no sheet number, file name or format, and nothing is
                // exported after it.
                Results.Add(new ExportResult
                {
                    Success = false,
                    ErrorMessage = "Não foi possível criar a pasta de saída: " + ex.Message
                });
                OnCompleted?.Invoke();
                return;
            }

            string pastaDwg = pastaRaiz;
            string pastaPdf = pastaRaiz;
            // Without separation, or for a format that is turned off, files go into the root
            // folder. For example, root C:\Out with only PDF on and separation on writes to
            // C:\Out\PDF.
            if (Config.SeparateIntoFolders)
            {
                if (Config.ExportDwg) { pastaDwg = Path.Combine(pastaRaiz, "DWG"); Directory.CreateDirectory(pastaDwg); }
                if (Config.ExportPdf) { pastaPdf = Path.Combine(pastaRaiz, "PDF"); Directory.CreateDirectory(pastaPdf); }
            }

            var selecionadas = SheetsToExport.Where(s => s.IsSelected).ToList();
            foreach (var sheet in selecionadas)
            {
                // One base name serves both formats. For example, template
                // {SheetNumber}_{SheetName} on sheet A101 named Planta gives A101_Planta, recorded
                // as A101_Planta.dwg and A101_Planta.pdf.
                string nomeArquivo = FileNameBuilder.BuildFileName(Config.NamingTemplate, sheet);
                if (Config.ExportDwg)
                {
                    Results.Add(ExportarDwg(doc, sheet, nomeArquivo, pastaDwg));
                }
                if (Config.ExportPdf)
                {
                    Results.Add(ExportarPdf(doc, sheet, nomeArquivo, pastaPdf));
                }
            }

            OnCompleted?.Invoke();
        }

        private ExportResult ExportarDwg(Document doc, SheetItem sheet, string nomeBase, string pasta)
        {
            var resultado = new ExportResult
            {
                SheetNumber = sheet.SheetNumber,
                FileName = nomeBase + ".dwg",
                Format = "DWG"
            };
            try
            {
                // The named setup is used only when the name is non-empty and exists in the
                // document. Otherwise default DWGExportOptions apply, with no warning.
                var setup = DWGExportOptions.GetPredefinedSetupNames(doc);
                DWGExportOptions dwgOpts = !string.IsNullOrEmpty(Config.DwgSetupName) && setup.Contains(Config.DwgSetupName)
                    ? DWGExportOptions.GetPredefinedOptions(doc, Config.DwgSetupName)
                    : new DWGExportOptions();

                // ToElementId runs inside the try, so a sheet Id that is not a number becomes a
                // failed result for this file instead of aborting the batch.
                var ids = new List<ElementId> { ToElementId(sheet.Id) };
                // A false return is turned into an exception so it is recorded through the same
                // catch path as thrown errors.
                if (!doc.Export(pasta, nomeBase, ids, dwgOpts)) throw new InvalidOperationException("O Revit não gerou o arquivo DWG.");
                resultado.Success = true;
            }
            catch (Exception ex)
            {
                resultado.Success = false;
                resultado.ErrorMessage = ex.Message;
                Logger.Error("Exportar DWG da prancha " + sheet.SheetNumber, ex);
            }
            return resultado;
        }

        private ExportResult ExportarPdf(Document doc, SheetItem sheet, string nomeBase, string pasta)
        {
            var resultado = new ExportResult
            {
                SheetNumber = sheet.SheetNumber,
                FileName = nomeBase + ".pdf",
                Format = "PDF"
            };
            try
            {
                // With Combine on and FileName set, Revit writes one PDF named after the base
                // name. The using block disposes the options after the export.
                using (var opts = new PDFExportOptions
                {
                    FileName = nomeBase,
                    Combine = true,
                    ExportQuality = PDFExportQualityType.DPI300,
                    PaperFormat = ExportPaperFormat.Default,
                    PaperOrientation = PageOrientationType.Auto,
                    ZoomType = ZoomType.Zoom,
                    ZoomPercentage = 100,
                    HideScopeBoxes = true,
                    HideCropBoundaries = true
                })
                {
                    var ids = new List<ElementId> { ToElementId(sheet.Id) };
                    if (!doc.Export(pasta, ids, opts)) throw new InvalidOperationException("O Revit não gerou o arquivo PDF.");
                }
                resultado.Success = true;
            }
            catch (Exception ex)
            {
                resultado.Success = false;
                resultado.ErrorMessage = ex.Message;
                Logger.Error("Exportar PDF da prancha " + sheet.SheetNumber, ex);
            }
            return resultado;
        }

        /// <summary>
        /// Expects the decimal text of an element id. long.Parse throws on empty, non-numeric or
        /// out-of-range text.
        /// </summary>
        private static ElementId ToElementId(string texto)
        {
            return new ElementId(long.Parse(texto));
        }

        public string GetName()
        {
            return "Evento de Exportação em Lote";
        }
    }
}
