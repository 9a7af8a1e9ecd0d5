/*
 * Stores the diagram options and reads or writes them as a JSON file kept in the same folder as
 * the running assembly. The settings hold three kinds of values: the names of the family to use
 * for each diagram part, layout numbers, and the names of the family parameters each diagram field
 * maps to. Load falls back to a default-filled instance when the file is missing or cannot be
 * read. Save writes every public property back to that same path.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Reflection;
using ElviRel.Utils;

namespace ElviRel.Comandos.Eletrica.DiagramaMultifilar
{
    /// <summary>
    /// A plain holder of settings: each property's initializer is its default, and these defaults
    /// apply wherever the stored file gives no value.
    /// </summary>
    internal class DiagramSettings
    {
        /// <summary>
        /// Matched against the FamilyName of family types in the project. The circuit family is
        /// looked up among detail components, and the body and busbar families among generic
        /// annotations.
        /// </summary>
        public string NomeFamiliaCircuito { get; set; } = "QDF_DIAGRAMA_CIRCUITO";
        public string NomeFamiliaCorpo { get; set; } = "QDF_DIAGRAMA_CORPO";
        public string NomeFamiliaBarramento { get; set; } = "QDF_DIAGRAMA_BARRAMENTO";
        public string NomeVistaBase { get; set; } = "Elétrica - Diagramas Multifilar NBR";

        /// <summary>
        /// Stored as numbers only. The settings window fills these from text boxes and keeps the
        /// default whenever the text does not parse.
        /// </summary>
        public int Escala { get; set; } = 50;
        public int MaxSlotsPorLinha { get; set; } = 12;
        public double OffsetPadraoCm { get; set; } = 80.0;
        public double OffsetLargoCm { get; set; } = 130.0;
        public double DistanciaVerticalLinhasCm { get; set; } = 515.0;

        // MAPEAMENTO DINAMICO - CIRCUITO
        public string P_Circ_Numero { get; set; } = "NUM_CIRC";
        /// <summary>
        /// The P_Circ_* values are parameter names, not parameter values. Each names the circuit
        /// family parameter that the diagram field reads or writes.
        /// </summary>
        public string P_Circ_Nome { get; set; } = "NOME_CIRC";
        public string P_Circ_Fases { get; set; } = "NUM_FASES";
        public string P_Circ_Potencia { get; set; } = "POTENCIA";
        public string P_Circ_Secao { get; set; } = "BITOLA";
        public string P_Circ_TipoCabo { get; set; } = "TIPO_COND";
        public string P_Circ_Disjuntor { get; set; } = "I_DISJ";
        public string P_Circ_ModeloDisj { get; set; } = "MODELO_DISJ";
        public string P_Circ_PotR { get; set; } = "P_R";
        public string P_Circ_PotS { get; set; } = "P_S";
        public string P_Circ_PotT { get; set; } = "P_T";
        public string P_Circ_Medidor { get; set; } = "MEDIDOR";
        public string P_Circ_Neutro { get; set; } = "Neutro";
        public string P_Circ_Terra { get; set; } = "Terra";
        public string P_Circ_R { get; set; } = "R";
        public string P_Circ_S { get; set; } = "S";
        public string P_Circ_T { get; set; } = "T";

        // MAPEAMENTO DINAMICO - PAINEL / BARRAMENTO
        public string P_Painel_Nome { get; set; } = "NOME_PAINEL";
        /// <summary>
        /// The P_Painel_* values name parameters of the panel body or busbar family. Only some of
        /// them can be edited in the settings window, so the rest keep these defaults when saved
        /// from there.
        /// </summary>
        public string P_Painel_QtdCirc { get; set; } = "QTD_CIRC";
        public string P_Painel_PotInst { get; set; } = "POTENCIA_INST";
        public string P_Painel_PotDem { get; set; } = "POTENCIA_DEM";
        public string P_Painel_PotA { get; set; } = "POT_A";
        public string P_Painel_PotB { get; set; } = "POT_B";
        public string P_Painel_PotC { get; set; } = "POT_C";
        public string P_Painel_Alimentador { get; set; } = "ALIMENTADOR";
        public string P_Painel_Tensao { get; set; } = "TENSAO";
        public string P_Painel_NumFases { get; set; } = "NUM_FASES";
        public string P_Painel_QtdBarra { get; set; } = "QTD_BARRA";
        public string P_Painel_DR_In { get; set; } = "IN_DR";
        public string P_Painel_DR_Ma { get; set; } = "IDR";
        public string P_Painel_CorrDisj { get; set; } = "I_DISJ";
        public string P_Painel_CorrDR { get; set; } = "I_DR";
        public string P_Painel_Uc { get; set; } = "U_C";
        public string P_Painel_Imax { get; set; } = "I_MAX";
        public string P_Painel_ClasseDPS { get; set; } = "CLASSE_DPS";
        public string P_Painel_Medidor { get; set; } = "MEDIDOR";
        public string P_Painel_TemDR { get; set; } = "TEM_DR";
        public string P_Painel_TemDisjGeral { get; set; } = "TEM_DISJ_GERAL";
        public string P_Painel_TemDPS { get; set; } = "TEM_DPS";
        public string P_Painel_TemDPSNeutro { get; set; } = "TEM_DPS_N";
        public string P_Painel_TemDisjDPS { get; set; } = "TEM_DISJ_DPS";
        public string P_Painel_MostrarLegenda { get; set; } = "MOSTRAR_LEGENDA";

        /// <summary>
        /// Shared by Load and Save. Property names in the file match in any letter case, and the
        /// written file is indented.
        /// </summary>
        private static JsonSerializerOptions _options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };

        /// <summary>
        /// The file sits next to the executing assembly's DLL. Reads and writes therefore both
        /// target the plugin folder rather than a per-user location.
        /// </summary>
        private static string ObterCaminhoConfig()
        {
            string pasta = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return Path.Combine(pasta, "Config_Diagrama.json");
        }

        /// <summary>
        /// Never throws. A read or parse error is logged and defaults are returned; a missing file
        /// returns defaults without any log entry.
        /// </summary>
        public static DiagramSettings Load()
        {
            try
            {
                string caminho = ObterCaminhoConfig();
                if (File.Exists(caminho))
                {
                    string json = File.ReadAllText(caminho);
                    // Any property absent from the JSON keeps its initializer value, because
                    // deserialization starts from the parameterless constructor.
                    return JsonSerializer.Deserialize<DiagramSettings>(json, _options);
                }
            }
            catch (Exception ex)
            {
                Logger.ExibirErroBug("Erro ao ler configurações. Retornando ao padrão.", ex);
            }
            return new DiagramSettings();
        }

        /// <summary>
        /// Overwrites the whole file with the current values. Errors are logged and not passed on
        /// to the caller.
        /// </summary>
        public void Save()
        {
            try
            {
                string json = JsonSerializer.Serialize(this, _options);
                File.WriteAllText(ObterCaminhoConfig(), json);
            }
            catch (Exception ex)
            {
                Logger.ExibirErroBug("Erro ao salvar configurações.", ex);
            }
        }
    }
}
