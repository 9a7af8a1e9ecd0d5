/*
 * Holds the family names, base view name, scale, vertical offset and parameter-name mappings for
 * the single-line diagram, and persists them as indented JSON in a file beside the executing
 * assembly. Load and Save share one path helper and one options object, so the file Load reads is
 * the one Save writes. When the file is absent or cannot be read, Load falls back to a fresh
 * instance with the initializer values. Neither method throws; failures go to the logger.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Reflection;

namespace ElviRel.Comandos.Eletrica.DiagramaUnifilar
{
    internal class DiagramSettings
    {
        // Nomes das famílias
        public string NomeFamiliaCircuito { get; set; } = "OBVOBEX_UNIFILAR_LINHAS";
        public string NomeFamiliaCorpo { get; set; } = "OBVOBEX_UNFILAR_ENTRADA";
        public string NomeFamiliaGrupoDR { get; set; } = "OBVOBEX_UNIFILAR_DR";
        public string NomeVistaBase { get; set; } = "Unifilar - Base";

        // Parâmetros de escala e ajustes
        public int Escala { get; set; } = 50;
        public double OffsetVerticalCm { get; set; } = 60.0;

        // --- MAPEAMENTO DE PARÂMETROS (CIRCUITOS) ---
        public string P_GrupoDR_Corrente { get; set; } = "_GDR_Corrente";
        public string P_Circ_Numero { get; set; } = "_Circ_Número";
        public string P_Circ_Nome { get; set; } = "_Circ_Nome";
        public string P_Circ_Fases { get; set; } = "_Circ_Fases";
        public string P_Circ_Potencia { get; set; } = "_Circ_Potencia";
        public string P_Circ_Secao { get; set; } = "_Circ_Seção";
        public string P_Circ_TipoCabo { get; set; } = "_Circ_Isolação";
        public string P_Circ_Disjuntor { get; set; } = "_Circ_Disjuntor";
        public string P_Circ_Curva { get; set; } = "_Circ_Curva";
        public string P_Circ_TemGrupoDR { get; set; } = "_Circ_TemGrupoDR";
        public string P_Circ_Neutro { get; set; } = "_Circ_TemNeutro";
        public string P_Circ_Terra { get; set; } = "_Circ_TemTerra";
        public string P_Circ_R { get; set; } = "_Circ_Barramento_R";
        public string P_Circ_S { get; set; } = "_Circ_Barramento_S";
        public string P_Circ_T { get; set; } = "_Circ_Barramento_T";
        // Parâmetro do circuito elétrico (origem) somado quando o painel não tem potência demandada
        public string P_Origem_Potencia { get; set; } = "Potência Demandada";

        // --- MAPEAMENTO DE PARÂMETROS (PAINEL/CORPO) ---
        public string P_Painel_Nome { get; set; } = "_Nome_Painel";
        public string P_Painel_QtdCirc { get; set; } = "_QtdCircuitos";
        public string P_Painel_PotInst { get; set; } = "_PotenciaInstalada";
        public string P_Painel_PotDem { get; set; } = "_PotenciaDemandada";
        public string P_Painel_NumFases { get; set; } = "_NumFases";
        public string P_Painel_CorrDisj { get; set; } = "_CorrenteDisjuntor";
        public string P_Painel_CorrDR { get; set; } = "_CorrenteDR";
        public string P_Painel_Uc { get; set; } = "_Tensao_Uc";
        public string P_Painel_Imax { get; set; } = "_Tensao_Imax";
        public string P_Painel_ClasseDPS { get; set; } = "_Classe_DPS";
        public string P_Painel_Medidor { get; set; } = "_MedidorBidirecional";
        public string P_Painel_TemDR { get; set; } = "_TemDR";
        public string P_Painel_TemDisjGeral { get; set; } = "_DisjuntorGeral";
        public string P_Painel_TemDPS { get; set; } = "_Protecao_DPS";
        public string P_Painel_TemDPSNeutro { get; set; } = "_Protecao_DPS_Neutro";
        public string P_Painel_TemDisjDPS { get; set; } = "_Protecao_DPS_Disjuntor";
        public string P_Painel_MostrarLegenda { get; set; } = "_MostrarLegenda";

        /// <summary>
        /// Returns the saved settings when the file exists and parses. A missing file returns
        /// defaults without logging, while a read or parse error is logged before defaults are
        /// returned.
        /// </summary>
        public static DiagramSettings Load()
        {
            string caminho = ObterCaminhoArquivo();
            try
            {
                if (File.Exists(caminho))
                {
                    string json = File.ReadAllText(caminho);
                    // Keys are matched ignoring case through the shared options, so a hand-edited
                    // file with different key casing still loads.
                    return JsonSerializer.Deserialize<DiagramSettings>(json, _options);
                }
            }
            catch (Exception ex)
            {
                ElviRel.Utils.Logger.Error("Erro ao carregar ConfiguracaoUnifilar", ex);
            }
            return new DiagramSettings();
        }

        /// <summary>
        /// Writes every property of this instance and overwrites the whole file. An I/O or
        /// serialization error is logged, and the in-memory values stay as they are.
        /// </summary>
        public void Save()
        {
            try
            {
                string caminho = ObterCaminhoArquivo();
                string json = JsonSerializer.Serialize(this, _options);
                File.WriteAllText(caminho, json);
            }
            catch (Exception ex)
            {
                ElviRel.Utils.Logger.Error("Erro ao salvar ConfiguracaoUnifilar", ex);
            }
        }

        /// <summary>
        /// The file sits in the folder of the loaded assembly, so each install location has its own
        /// settings file.
        /// </summary>
        private static string ObterCaminhoArquivo()
        {
            string dirCom = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return Path.Combine(dirCom, "OBVOBEX_Unifilar_Config.json");
        }

        /// <summary>
        /// Static, so Load (which runs without an instance) and Save use the same options. Indented
        /// output keeps the saved file readable by hand.
        /// </summary>
        private static JsonSerializerOptions _options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };
    }
}
