/*
 * Target of the update JSON; UpdateChecker reads only Versao, LinkDownload and NotasVersao.
 */
using System.Text.Json.Serialization;

namespace ElviRel.Auth
{
    public class UpdateInfo
    {
        public string Versao { get; set; }
        public string DataLancamento { get; set; }
        public string LinkDownload { get; set; }
        public string NotasVersao { get; set; }
        public bool Obrigatoria { get; set; }
    }
}
