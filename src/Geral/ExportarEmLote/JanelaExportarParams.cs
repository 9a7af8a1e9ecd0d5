using System;
using System.Collections.Generic;

namespace ElviRel.Comandos.Geral.ExportarEmLote
{
    /// <summary>
    /// Representa uma folha (prancha) do projeto e os dados usados na listagem.
    /// </summary>
    public class SheetItem
    {
        /// <summary>
        /// Element id kept as text; the handler parses it back with long.Parse.
        /// </summary>
        public string Id { get; set; }
        public string SheetNumber { get; set; }
        public string Name { get; set; }
        public bool IsSelected { get; set; }
        /// <summary>
        /// Extra values usable as {Key} placeholders in the naming template.
        /// </summary>
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Configurações escolhidas pelo usuário na janela antes do Revit processar a exportação.
    /// </summary>
    public class ExportOptions
    {
        public bool ExportDwg { get; set; }
        /// <summary>
        /// PDF is on by default and DWG off, so a fresh configuration exports PDF only.
        /// </summary>
        public bool ExportPdf { get; set; } = true;
        public string DwgSetupName { get; set; }
        /// <summary>
        /// For sheet "A101" named "Planta Baixa" this gives "A101_Planta Baixa".
        /// </summary>
        public string NamingTemplate { get; set; } = "{SheetNumber}_{SheetName}";
        public string OutputFolder { get; set; } = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Exportados");
        public bool SeparateIntoFolders { get; set; }
    }

    /// <summary>
    /// Resultado da exportação de uma prancha específica (sucesso ou falha + mensagem).
    /// </summary>
    public class ExportResult
    {
        public string SheetNumber { get; set; }
        public string FileName { get; set; }
        public string Format { get; set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }
}
