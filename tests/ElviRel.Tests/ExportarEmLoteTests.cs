/*
 * Runs ExportarEmLoteHandler.Execute against an in-memory Document holding sheets and checks the
 * files it leaves on disk, the Results list and the OnCompleted callback. Cases cover an
 * unselected sheet, a sheet deleted after it was listed, an output folder that cannot be made and
 * an export the document declines. A theory then checks how FileNameBuilder.BuildFileName fills a
 * naming template from a SheetItem. Every test writes into its own temp folder, which Dispose
 * removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElviRel.Comandos.Geral.ExportarEmLote;
using Xunit;

namespace ElviRel.Tests
{
    /// <summary>
    /// Batch export: the handler the wizard raises, on a stand-in document with sheets (the
    /// stand-in's Export writes a placeholder file at the asked path), and the naming rules.
    /// The wizard itself (SheetExportWindow) is WPF and is not run here.
    /// </summary>
    public class ExportarEmLoteTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets a separate folder.
        /// </summary>
        private readonly string _pasta = Directory.CreateTempSubdirectory("elvirel-export").FullName;

        public void Dispose() => Directory.Delete(_pasta, true);

        private static ViewSheet Folha(Document doc, string numero, string nome) =>
            doc.Add(new ViewSheet { SheetNumber = numero, Name = nome });

        // What the wizard's LoadSheets makes of each sheet.
        private static SheetItem Item(ViewSheet s, bool selecionada) =>
            new SheetItem { Id = s.Id.ToString(), SheetNumber = s.SheetNumber, Name = s.Name, IsSelected = selecionada };

        /// <summary>
        /// Paths are made relative, use forward slashes and are sorted ordinally, so assertions
        /// hold on any platform and in any enumeration order.
        /// </summary>
        private static List<string> Arquivos(string pasta) =>
            Directory.GetFiles(pasta, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(pasta, f).Replace('\\', '/')).OrderBy(f => f, StringComparer.Ordinal).ToList();

        [Fact]
        public void Handler_ExportsTheChosenSheetsIntoFormatFolders_AndReportsAFailedSheet()
        {
            var doc = new Document();
            var a101 = Folha(doc, "A101", "Planta Baixa");
            var a102 = Folha(doc, "A102", "Cortes");
            var a103 = Folha(doc, "A103", "Fachadas");
            // The item for A104 is built before the sheet is deleted, so the handler is given an
            // id that no longer resolves.
            var apagada = Folha(doc, "A104", "Detalhes");
            var itemApagada = Item(apagada, true);
            doc.Delete(apagada.Id);

            // Counted rather than flagged, so the assertion also shows the callback runs exactly
            // once.
            int concluido = 0;
            string saida = Path.Combine(_pasta, "saida");
            var handler = new ExportarEmLoteHandler
            {
                SheetsToExport = new List<SheetItem> { Item(a101, true), Item(a102, true), Item(a103, false), itemApagada },
                Config = new ExportOptions
                {
                    ExportDwg = true,
                    ExportPdf = true,
                    SeparateIntoFolders = true,
                    NamingTemplate = "{SheetNumber} - {SheetName}",
                    OutputFolder = saida,
                },
                OnCompleted = () => concluido++,
            };

            handler.Execute(new UIApplication(new UIDocument(doc)));

            Assert.Equal(1, concluido);
            // Only A101 and A102 are written, each once into a DWG folder and once into a PDF
            // folder.
            Assert.Equal(new[]
            {
                "DWG/A101 - Planta Baixa.dwg", "DWG/A102 - Cortes.dwg",
                "PDF/A101 - Planta Baixa.pdf", "PDF/A102 - Cortes.pdf",
            }, Arquivos(saida));

            // Six results are three selected sheets times two formats; the unselected A103 is not
            // reported.
            Assert.Equal(6, handler.Results.Count);
            var falhas = handler.Results.Where(r => !r.Success).ToList();
            Assert.Equal(new[] { "A104 - Detalhes.dwg", "A104 - Detalhes.pdf" }, falhas.Select(r => r.FileName));
            Assert.All(falhas, r => { Assert.Equal("A104", r.SheetNumber); Assert.False(string.IsNullOrEmpty(r.ErrorMessage)); });
            // Successes come per sheet, DWG before PDF.
            Assert.Equal(new[] { "DWG", "PDF", "DWG", "PDF" }, handler.Results.Where(r => r.Success).Select(r => r.Format));
        }

        [Fact]
        public void Handler_WithoutSubfolders_WritesTheDefaultPdfIntoTheOutputFolder()
        {
            var doc = new Document();
            var folha = Folha(doc, "E-01", "Quadro QDL/1");
            // Only the folder is set; every other option keeps its default.
            var config = new ExportOptions { OutputFolder = _pasta };
            // SheetsToExport = { … } calls Add on the existing list, so the handler must create
            // that list itself.
            var handler = new ExportarEmLoteHandler { SheetsToExport = { Item(folha, true) }, Config = config };

            // The slash in "QDL/1" cannot be part of a file name and comes out as an underscore.
            handler.Execute(new UIApplication(new UIDocument(doc)));

            // The default options export PDF only, named "{SheetNumber}_{SheetName}".
            Assert.Equal(new[] { "E-01_Quadro QDL_1.pdf" }, Arquivos(_pasta));
            Assert.True(handler.Results.Single().Success);
        }

        [Fact]
        public void Handler_OutputFolderThatCannotBeMade_GivesOneFailureAndStillCompletes()
        {
            var doc = new Document();
            string arquivo = Path.Combine(_pasta, "ocupado");
            // A plain file named "ocupado" blocks creating any folder beneath it.
            File.WriteAllText(arquivo, "");
            bool concluido = false;
            var handler = new ExportarEmLoteHandler
            {
                SheetsToExport = { Item(Folha(doc, "A101", "Planta"), true) },
                Config = new ExportOptions { OutputFolder = Path.Combine(arquivo, "saida") },
                OnCompleted = () => concluido = true,
            };

            handler.Execute(new UIApplication(new UIDocument(doc)));

            // The callback still runs after the folder fails.
            Assert.True(concluido);
            // The folder failure is reported once, not once per sheet or format.
            var r = Assert.Single(handler.Results);
            Assert.False(r.Success);
            Assert.StartsWith("Não foi possível criar a pasta de saída", r.ErrorMessage);
        }

        [Fact]
        public void Handler_ExportTheHostDeclines_IsAFailure()
        {
            // With DeclinesExport set, the document's Export writes nothing for either format.
            var doc = new Document { DeclinesExport = true };
            var handler = new ExportarEmLoteHandler
            {
                SheetsToExport = { Item(Folha(doc, "A101", "Planta"), true) },
                Config = new ExportOptions { ExportDwg = true, ExportPdf = true, OutputFolder = _pasta },
            };

            handler.Execute(new UIApplication(new UIDocument(doc)));

            Assert.Empty(Arquivos(_pasta));
            Assert.Equal(new[] { "DWG", "PDF" }, handler.Results.Select(r => r.Format));
            Assert.All(handler.Results, r => { Assert.False(r.Success); Assert.False(string.IsNullOrEmpty(r.ErrorMessage)); });
        }

        /// <summary>
        /// The rows show: whitespace around the template is trimmed and "/" becomes "_"; a null
        /// name fills as empty; a sheet parameter such as "Revisão" fills its own placeholder; a
        /// parameter named SheetNumber does not override the sheet number; an unknown placeholder
        /// stays as written.
        /// </summary>
        [Theory]
        [InlineData("{SheetNumber}_{SheetName}", "Planta Baixa", "", "A101_Planta Baixa")]
        [InlineData("{SheetNumber} rev {Revisão}", "Planta Baixa", "Revisão=R02", "A101 rev R02")]
        [InlineData("{SheetNumber}-{SheetName}", null, "", "A101-")]
        [InlineData("  {SheetNumber}/{SheetName}  ", "Planta", "", "A101_Planta")]
        [InlineData("{SheetNumber}", "Planta", "SheetNumber=X", "A101")]
        [InlineData("{SheetNumber} {Desconhecido}", "Planta", "", "A101 {Desconhecido}")]
        public void FileNameBuilder_FillsTheTemplate(string modelo, string nome, string parametro, string esperado)
        {
            var sheet = new SheetItem { SheetNumber = "A101", Name = nome };
            // An empty string means no parameter; otherwise it is split at "=" into name and
            // value.
            if (parametro.Length > 0)
                sheet.Parameters[parametro.Split('=')[0]] = parametro.Split('=')[1];

            Assert.Equal(esperado, FileNameBuilder.BuildFileName(modelo, sheet));
        }
    }
}
