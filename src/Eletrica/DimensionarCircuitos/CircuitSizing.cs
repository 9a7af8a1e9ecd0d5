/*
 * Sizes one electrical circuit from its load current, length, voltage and phases. It looks up a
 * conductor's current capacity in static tables by insulation, installation method and cable type,
 * scales that capacity by grouping and temperature factors, and then checks the breaker, capacity,
 * voltage-drop and outlet-section rules. RecalculateReport is the single path from inputs to
 * results: it fills the observable result properties, the short memo strings, a pass flag that
 * picks the panel colours, a suggested breaker and section, and a full text report. The editable
 * properties call it from their setters. Changing Isolacao first refreshes the cable-type options
 * and the temperature factor, so the recalculation sees both. Every result change is announced
 * through PropertyChanged for a bound view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Autodesk.Revit.DB;

namespace ElviRel.Comandos.Eletrica.DimensionarCircuitos
{
    /// <summary>
    /// Plain data properties such as CorrenteIb, Tensao or Fases neither notify nor recalculate
    /// when set, so callers set them and then call RecalculateReport; only the editable properties
    /// further down trigger it themselves.
    /// </summary>
    public class CircuitSizing : INotifyPropertyChanged
    {
        // === Overrides (null = automatico) ===
        private int? _NcaOverride = null;
        private double? _FctOverride = null;

        // === Variaveis renderizadas ===
        private double _DisjuntorAdotado = 0;
        private double _SecaoAdotada = 0;

        // === Tipo de cabo ===
        private string _Isolacao = SizingSettings.DefaultIsolacao; // "PVC" ou "EPR/XLPE"
        private string _TipoCabo = SizingSettings.DefaultTipoCabo;
        private System.Collections.ObjectModel.ObservableCollection<string> _OpcoesTipoCabo;
        private string _Metodo = SizingSettings.DefaultMetodo;
        private double _FCT;
        /// <summary>
        /// Table temperature factor for the current insulation and ambient temperature, written by
        /// UpdateTempFactor; it starts at 1 and reaches FCT only when RecalculateReport copies
        /// FctExibido.
        /// </summary>
        private double _fatorTemp = 1d;

        // === Variaveis renderizadas ===
        private double _DisjuntorCalc;
        private double _SecaoCalc;
        private double _QuedaTensao;
        private double _RatioIpIz;
        private double _FCA;
        private string _TituloMemoria;
        private string _StatusTexto;
        private string _StatusCor;
        private string _RelatorioCompleto;
        /// <summary>
        /// These memo strings have private setters without notification, so RecalculateReport
        /// raises their change events explicitly after composing them.
        /// </summary>
        public string MemAgrupamento { get; private set; }
        public string MemCapacidade { get; private set; }
        public string MemVerificacao { get; private set; }
        public string MemDu { get; private set; }

        // === Dados do circuito ===
        public ElementId Id { get; set; }
        public string Numero { get; set; }
        public string Descricao { get; set; }
        public double PotenciaVA { get; set; }
        public double CorrenteIb { get; set; }
        public double ComprimentoBruto { get; set; }
        /// <summary>
        /// The raw length is multiplied by the configured factor, or by 1.2 when that factor is
        /// zero or negative; for example 20 m raw with no factor set gives 24 m, which is the L
        /// used in every voltage-drop figure.
        /// </summary>
        public double Comprimento => ComprimentoBruto * (SizingSettings.FatorComprimento > 0 ? SizingSettings.FatorComprimento : 1.2);
        public double Tensao { get; set; }
        public int Fases { get; set; }
        public bool TemNeutro { get; set; }
        public bool TemTerra { get; set; }
        public string Esquema { get; set; }
        public bool TemTomada { get; set; }
        public string Diagnostico { get; set; }

        public double FCA
        {
            get => _FCA;
            private set { _FCA = value; OnPropertyChanged(); }
        }

        public double FCT
        {
            get => _FCT;
            private set { _FCT = value; OnPropertyChanged(); }
        }
        public double DisjuntorCalc
        {
            get => _DisjuntorCalc;
            private set { _DisjuntorCalc = value; OnPropertyChanged(); }
        }

        public double SecaoCalc
        {
            get => _SecaoCalc;
            private set { _SecaoCalc = value; OnPropertyChanged(); }
        }

        public double QuedaTensao
        {
            get => _QuedaTensao;
            private set { _QuedaTensao = value; OnPropertyChanged(); }
        }

        // Propriedades Visuais - A UI se inscreve nestas variaveis
        public double RatioIpIz
        {
            get => _RatioIpIz;
            private set { _RatioIpIz = value; OnPropertyChanged(); }
        }

        public string TituloMemoria
        {
            get => _TituloMemoria;
            private set { _TituloMemoria = value; OnPropertyChanged(); }
        }

        public string StatusTexto
        {
            get => _StatusTexto;
            private set { _StatusTexto = value; OnPropertyChanged(); }
        }

        public string StatusCor
        {
            get => _StatusCor;
            private set { _StatusCor = value; OnPropertyChanged(); }
        }

        public string RelatorioCompleto
        {
            get => _RelatorioCompleto;
            private set { _RelatorioCompleto = value; OnPropertyChanged(); }
        }

        // Alertas de integridade do projeto
        public List<string> AlertasIntegridade { get; set; } = new List<string>();

        public ElementId FalhaId { get; set; } = ElementId.InvalidElementId;
        public List<ElementId> FixturesIds { get; set; } = new List<ElementId>();
        public List<ElementId> FittingsIds { get; set; } = new List<ElementId>();
        public List<ConduitSizing> ConduitesDoCircuito { get; set; } = new List<ConduitSizing>();

        private bool _PassaVerificacao = true;
        /// <summary>
        /// Both colours follow the pass flag stored by RecalculateReport, and the flag starts true,
        /// so the OK colours show before the first calculation.
        /// </summary>
        public string MemoryBgColor => _PassaVerificacao ? SizingSettings.CorFundoPainelOk : SizingSettings.CorFundoPainelErro;
        public string RowBgColor => _PassaVerificacao ? SizingSettings.CorLinhaTabelaOk : SizingSettings.CorLinhaTabelaErro;

        /// <summary>
        /// The option list is built before the temperature factor; if the default TipoCabo is not
        /// among the options, replacing it goes through the TipoCabo setter and runs
        /// RecalculateReport while _fatorTemp is still 1.
        /// </summary>
        public CircuitSizing()
        {
            AtualizarOpcoesTipoCabo();
            UpdateTempFactor();
        }

        private void AtualizarOpcoesTipoCabo()
        {
            if (Isolacao == SizingSettings.PVC)
            {
                OpcoesTipoCabo = new System.Collections.ObjectModel.ObservableCollection<string> { "Uni ou multipolares", "Cabos Isolados no Solo" };
            }
            else // EPR/XLPE
            {
                OpcoesTipoCabo = new System.Collections.ObjectModel.ObservableCollection<string> { "Unipolares (grupo II)", "Multipolares" };
            }
            // A cable type from the other insulation family is replaced with the first option
            // through the TipoCabo setter, so switching insulation also triggers a recalculation
            // here.
            if (OpcoesTipoCabo != null && !OpcoesTipoCabo.Contains(TipoCabo))
            {
                TipoCabo = OpcoesTipoCabo.FirstOrDefault() ?? "Uni ou multipolares";
            }
        }

        // ===================================================================
        // FCT (Fator de Correcao de Temperatura)
        // ===================================================================
        // Tabelas indexadas em passos de 5 C a partir de 10 C.
        private static readonly double[] FatoresFct_PVC = { 1.22, 1.17, 1.12, 1.06, 1.00, 0.94, 0.87, 0.79, 0.71, 0.61 };
        /// <summary>
        /// The index is (temperature - 10) / 5 with integer division, so a temperature between
        /// steps takes the factor of the step at or below it.
        /// </summary>
        private static readonly double[] FatoresFct_XLPE = { 1.15, 1.12, 1.08, 1.04, 1.00, 0.96, 0.91, 0.87, 0.82, 0.76 };

        // FCA (Fator de Correcao de Agrupamento) indexado pelo numero de circuitos agrupados
        private static readonly double[] FatoresFca = { 1.00, 1.00, 0.80, 0.70, 0.65, 0.60, 0.57, 0.54, 0.52, 0.50, 0.50, 0.50, 0.45, 0.45, 0.45, 0.45, 0.41, 0.41, 0.41, 0.41, 0.38 };

        // Capacidades de conducao: secao (mm2) -> [2 condutores, 3 condutores]
        private static readonly Dictionary<double, double[]> tablePvc_A1 = new Dictionary<double, double[]>
        {
            { 1.5, new double[] { 17.5, 15.5 } },
            { 2.5, new double[] { 24, 21 } },
            { 4, new double[] { 32, 28 } },
            { 6, new double[] { 41, 36 } },
            { 10, new double[] { 57, 50 } },
            { 16, new double[] { 76, 68 } },
            { 25, new double[] { 101, 89 } },
            { 35, new double[] { 125, 110 } },
            { 50, new double[] { 151, 134 } },
            { 70, new double[] { 192, 171 } },
            { 95, new double[] { 232, 207 } },
            { 120, new double[] { 269, 239 } }
        };

        /// <summary>
        /// Several tables stop at 25 mm² or below; ObterIz returns 0 for any section missing from
        /// the chosen table, which makes that section fail every capacity check.
        /// </summary>
        private static readonly Dictionary<double, double[]> tablePvc_A2 = new Dictionary<double, double[]>
        {
            { 1.5, new double[] { 16.5, 15 } },
            { 2.5, new double[] { 23, 20 } },
            { 4, new double[] { 30, 27 } },
            { 6, new double[] { 38, 34 } },
            { 10, new double[] { 52, 46 } },
            { 16, new double[] { 69, 62 } },
            { 25, new double[] { 89, 80 } }
        };

        private static readonly Dictionary<double, double[]> tablePvc_E = new Dictionary<double, double[]>
        {
            { 1.5, new double[] { 19.5, 17.5 } },
            { 2.5, new double[] { 27, 24 } },
            { 4, new double[] { 36, 32 } },
            { 6, new double[] { 46, 41 } },
            { 10, new double[] { 63, 57 } },
            { 16, new double[] { 85, 76 } },
            { 25, new double[] { 112, 96 } }
        };

        private static readonly Dictionary<double, double[]> tableXlpe_A1 = new Dictionary<double, double[]>
        {
            { 1.5, new double[] { 23, 20 } },
            { 2.5, new double[] { 31, 28 } },
            { 4, new double[] { 42, 37 } },
            { 6, new double[] { 54, 48 } },
            { 10, new double[] { 75, 66 } },
            { 16, new double[] { 100, 88 } },
            { 25, new double[] { 133, 117 } }
        };

        private static readonly Dictionary<double, double[]> tableXlpe_A2 = new Dictionary<double, double[]>
        {
            { 1.5, new double[] { 22, 19.5 } },
            { 2.5, new double[] { 30, 26 } },
            { 4, new double[] { 40, 35 } },
            { 6, new double[] { 51, 44 } },
            { 10, new double[] { 69, 60 } },
            { 16, new double[] { 91, 80 } },
            { 25, new double[] { 119, 105 } }
        };

        private static readonly Dictionary<double, double[]> tablePvc_B1_Unipolar = new Dictionary<double, double[]>
        {
            { 1.5, new double[] { 22, 18.5 } },
            { 2.5, new double[] { 30, 25 } },
            { 4, new double[] { 40, 34 } },
            { 6, new double[] { 51, 43 } },
            { 10, new double[] { 70, 60 } },
            { 16, new double[] { 94, 80 } }
        };

        private static readonly Dictionary<double, double[]> tablePvc_B1 = new Dictionary<double, double[]>
        {
            { 1.5, new double[] { 22, 17 } },
            { 2.5, new double[] { 31, 24 } },
            { 4, new double[] { 41, 33 } },
            { 6, new double[] { 53, 43 } },
            { 10, new double[] { 73, 60 } },
            { 16, new double[] { 99, 82 } },
            { 25, new double[] { 131, 110 } },
            { 35, new double[] { 162, 137 } },
            { 50, new double[] { 196, 167 } },
            { 70, new double[] { 251, 216 } },
            { 95, new double[] { 304, 264 } },
            { 120, new double[] { 352, 308 } },
            { 150, new double[] { 406, 356 } },
            { 185, new double[] { 463, 409 } },
            { 240, new double[] { 546, 485 } }
        };

        private static readonly Dictionary<double, double[]> tableXlpe_B1_Unipolar = new Dictionary<double, double[]>
        {
            { 1.5, new double[] { 26, 23 } },
            { 2.5, new double[] { 36, 32 } },
            { 4, new double[] { 49, 42 } },
            { 6, new double[] { 63, 54 } },
            { 10, new double[] { 86, 75 } }
        };

        private static readonly Dictionary<double, double[]> tableXlpe_B1 = new Dictionary<double, double[]>
        {
            { 1.5, new double[] { 27, 21 } },
            { 2.5, new double[] { 37, 29 } },
            { 4, new double[] { 50, 40 } },
            { 6, new double[] { 65, 53 } },
            { 10, new double[] { 90, 74 } },
            { 16, new double[] { 121, 101 } },
            { 25, new double[] { 161, 135 } },
            { 35, new double[] { 200, 169 } },
            { 50, new double[] { 242, 207 } },
            { 70, new double[] { 310, 268 } },
            { 95, new double[] { 377, 328 } },
            { 120, new double[] { 437, 383 } },
            { 150, new double[] { 504, 444 } },
            { 185, new double[] { 575, 510 } },
            { 240, new double[] { 679, 607 } }
        };

        /// <summary>
        /// Calcula o fator de correcao de temperatura para a isolacao do circuito e a temperatura ambiente do projeto.
        /// </summary>
        public void UpdateTempFactor()
        {
            // The ambient temperature comes from the shared settings, so this needs calling again
            // after that setting changes; the FCT notification at the end only refreshes bindings,
            // because FCT itself changes on the next RecalculateReport.
            int t = SizingSettings.TemperaturaAmbiente;
            bool isPvc = Isolacao == SizingSettings.PVC;
            double[] tabela = isPvc ? FatoresFct_PVC : FatoresFct_XLPE;

            if (t <= 10)
            {
                _fatorTemp = tabela[0];
            }
            else if (t >= 60)
            {
                // At 60 C and above, past the table's last step (55 C), a fixed factor is used.
                _fatorTemp = isPvc ? 0.50 : 0.71;
            }
            else
            {
                // Example: 32 C gives (32 - 10) / 5 = 4, factor 1.00 in either table; 57 C gives
                // index 9, PVC 0.61; Math.Min keeps the index inside the ten-entry table.
                int idx = Math.Min((t - 10) / 5, tabela.Length - 1);
                _fatorTemp = tabela[idx];
            }

            OnPropertyChanged(nameof(FCT));
        }

        // Propriedades Editaveis com Recalculo
        public double DisjuntorAdotado
        {
            get => _DisjuntorAdotado;
            // Each edit recalculates before notifying, so a view reacting to this change already
            // reads the updated results.
            set { _DisjuntorAdotado = value; RecalculateReport(); OnPropertyChanged(); }
        }
        public double SecaoAdotada
        {
            get => _SecaoAdotada;
            set { _SecaoAdotada = value; RecalculateReport(); OnPropertyChanged(); }
        }
        /// <summary>
        /// Grouping count used when no override is set; its setter neither recalculates nor
        /// notifies, so a new value shows only on the next RecalculateReport.
        /// </summary>
        public int MaxAgrupamento { get; set; } = 1;

        public string Isolacao
        {
            get => _Isolacao;
            // Order matters: the options refresh may replace TipoCabo, then the temperature factor
            // is recomputed, and only then the report runs, so FctExibido already holds the new
            // insulation's factor when RecalculateReport copies it into FCT.
            set { _Isolacao = value; AtualizarOpcoesTipoCabo(); UpdateTempFactor(); RecalculateReport(); OnPropertyChanged(); }
        }

        public string TipoCabo
        {
            get => _TipoCabo;
            set { _TipoCabo = value; RecalculateReport(); OnPropertyChanged(); }
        }

        public System.Collections.ObjectModel.ObservableCollection<string> OpcoesTipoCabo
        {
            get => _OpcoesTipoCabo;
            set { _OpcoesTipoCabo = value; OnPropertyChanged(); }
        }

        public string Metodo
        {
            get => _Metodo;
            set { _Metodo = value; RecalculateReport(); OnPropertyChanged(); }
        }

        public int? NcaOverride
        {
            get => _NcaOverride;
            // NcaExibido is derived from this override, so its change event is raised too; setting
            // null returns to MaxAgrupamento.
            set { _NcaOverride = value; RecalculateReport(); OnPropertyChanged(); OnPropertyChanged(nameof(NcaExibido)); }
        }

        public double? FctOverride
        {
            get => _FctOverride;
            set { _FctOverride = value; RecalculateReport(); OnPropertyChanged(); OnPropertyChanged(nameof(FctExibido)); }
        }

        // Propriedades para UI WPF
        public int NcaExibido
        {
            get => NcaOverride ?? MaxAgrupamento;
            // Writing through the displayed value always stores an override, even one equal to
            // MaxAgrupamento, so later MaxAgrupamento changes stop applying until NcaOverride is
            // set back to null.
            set => NcaOverride = value;
        }

        public double FctExibido
        {
            // Shows the manual factor when present, otherwise the table factor; writing it pins an
            // override the same way NcaExibido does.
            get => FctOverride ?? _fatorTemp;
            set => FctOverride = value;
        }

        // ===================================================================
        // Metodos de Apoio e Logica de Dimensionamento
        // ===================================================================

        private double CalcularFCA(int nca, string metodo)
        {
            // The count indexes FatoresFca directly: 0 or less gives 1.00, 1 gives 1.00, 2 gives
            // 0.80, 3 gives 0.70, and 21 or more is clamped to the last entry, 0.38.
            if (nca <= 0) return 1.00;
            if (nca >= FatoresFca.Length) return FatoresFca[^1];
            return FatoresFca[nca];
        }

        /// <summary>
        /// A1, A2 and E (E for PVC only) have their own tables; the other A-family methods, F, and
        /// E for XLPE fall back to the A1 table; B1, B2, C and D all read the B1 tables, split by
        /// insulation and by whether the cable type is exactly the unipolar group II option; any
        /// other method yields 0.
        /// </summary>
        private double BuscarIzTabela(double s, string isolacao, string metodo, int condutores, string tipoCabo)
        {
            bool isPvc = isolacao == SizingSettings.PVC;
            bool isUnipolar = tipoCabo == "Unipolares (grupo II)";
            string[] metodosA1A2 = { "A1", "A1_Bloco", "A2", "A2_Bloco", "E", "F" };

            // Colunas: [2ccx, 3ccx] (2 condutores | 3 condutores)
            if (metodosA1A2.Contains(metodo))
            {
                if (isPvc)
                {
                    if (metodo == "A1") return ObterIz(tablePvc_A1, s, condutores);
                    if (metodo == "A2") return ObterIz(tablePvc_A2, s, condutores);
                    if (metodo == "E") return ObterIz(tablePvc_E, s, condutores);
                    return ObterIz(tablePvc_A1, s, condutores);
                }
                if (metodo == "A1") return ObterIz(tableXlpe_A1, s, condutores);
                if (metodo == "A2") return ObterIz(tableXlpe_A2, s, condutores);
                return ObterIz(tableXlpe_A1, s, condutores);
            }

            string[] metodosBCD = { "B1", "B2", "C", "D" };
            if (metodosBCD.Contains(metodo))
            {
                if (isPvc)
                {
                    if (isUnipolar) return ObterIz(tablePvc_B1_Unipolar, s, condutores);
                    return ObterIz(tablePvc_B1, s, condutores);
                }
                else
                {
                    if (!isUnipolar) return ObterIz(tableXlpe_B1, s, condutores);
                    else return ObterIz(tableXlpe_B1_Unipolar, s, condutores);
                }
            }

            return 0;
        }

        private double ObterIz(Dictionary<double, double[]> tabela, double s, int condutores)
        {
            if (tabela.ContainsKey(s))
            {
                // Condutores carregados: 3 -> Indice 1, 2 -> Indice 0
                int idxTabela = (condutores == 3) ? 1 : 0;
                // Column 1 holds the capacity for three loaded conductors and column 0 the one for
                // two; any count other than 3 reads column 0, and the section must match a key
                // exactly.
                return tabela[s][idxTabela];
            }
            return 0;
        }

        /// <summary>
        /// Runs the whole chain in a fixed order. The factors come first because the capacity, the
        /// checks and the suggested section all use FCA and FCT. Then come the adopted-section
        /// checks, the status, the memo strings, and the suggested breaker and section. The full
        /// report text comes last and reads every value computed before it. FCT is refreshed from
        /// FctExibido here, not in UpdateTempFactor.
        /// </summary>
        public void RecalculateReport()
        {
            // 1. Identificador
            TituloMemoria = $"MEMORIA DE CalculoADO - {Numero}";

            // 2. Aplicar Overrides
            FCT = FctExibido;
            int currentNca = NcaExibido;
            FCA = CalcularFCA(currentNca, Metodo);

            // 3. Determinar 3 ou 2 condutores carregados
            int condutoresCarregados = (Fases == 3 || (Fases == 2 && TemNeutro)) ? 3 : 2;

            // 4. Capacidade Real
            double secaoTermicaRef = SecaoAdotada > 0 ? SecaoAdotada : 2.5;
            // Three loaded conductors are assumed for three phases or for two phases with neutral,
            // otherwise two, and with no adopted section the checks use 2.5 mm². Example: PVC,
            // method B1, multipolar, 2.5 mm², two conductors reads 31 A; with 3 grouped circuits
            // (0.70) and FCT 1.00 the real capacity is 21.7 A.
            double izTabela = BuscarIzTabela(secaoTermicaRef, Isolacao, Metodo, condutoresCarregados, TipoCabo);
            double izReal = izTabela * FCA * FCT;

            // 5. Ratio Visual
            RatioIpIz = izReal > 0 ? ((DisjuntorAdotado > 0 ? DisjuntorAdotado : CorrenteIb) / izReal) : 0;

            // 6. Verificacao de Protecao (Ip)
            double disjuntorIp = DisjuntorAdotado > 0 ? DisjuntorAdotado : CorrenteIb;
            // With no adopted breaker the load current takes the place of Ip, so the Ip >= Ib test
            // passes and capacity is checked against Ib itself; RatioIpIz above uses the same
            // substitution and is 0 when the capacity is 0.
            bool ipPass = disjuntorIp >= CorrenteIb;
            bool izPass = izReal >= disjuntorIp;
            bool thermalPass = ipPass && izPass;

            // 7. Queda de Tensao
            double voltage = Tensao > 0 ? Tensao : (Fases == 1 ? 127 : 220);
            // With no voltage set, 127 V is assumed for one phase and 220 V otherwise; k is 1.732
            // for three phases and 2 for one or two.
            double fatorK = Fases == 3 ? 1.732 : 2;
            double rho = 0.0178;

            if (secaoTermicaRef > 0 && voltage > 0)
            {
                // Example: 24 m effective, 10 A, 2.5 mm², one phase at 127 V gives 2 * 24 * 10 *
                // 0.0178 / 2.5 = 3.42 V, which is 2.69 %, within the 4 % limit checked below.
                double deltaV = fatorK * Comprimento * CorrenteIb * rho / secaoTermicaRef;
                QuedaTensao = (deltaV / voltage) * 100;
                MemDu = $"{QuedaTensao:F2}%";
            }
            else
            {
                QuedaTensao = 0;
                MemDu = "N/A (S=0)";
            }

            bool duPass = QuedaTensao <= 4.0;
            bool tomadaRiskPass = true;

            // Outlet circuits fail when the section used is below 2.5 mm²; since an unset section
            // defaults to 2.5, only an explicit smaller adopted section trips this.
            if (TemTomada && secaoTermicaRef < 2.5)
            {
                tomadaRiskPass = false;
            }

            bool isPass = thermalPass && duPass && tomadaRiskPass;
            // The flag is stored before the colour notifications so the bound colours read the new
            // state.
            _PassaVerificacao = isPass;
            OnPropertyChanged(nameof(MemoryBgColor));
            OnPropertyChanged(nameof(RowBgColor));

            // 8. Status Visual
            string msgErro = SizingSettings.VerOk;

            if (isPass)
            {
                msgErro = SizingSettings.VerOk;
                StatusTexto = SizingSettings.StatusVerificado;
                StatusCor = "Verde";
            }
            else
            {
                StatusCor = "Vermelho";

                // Only one cause is reported, in priority order: outlet section, then breaker
                // below load current, then capacity below breaker, then voltage drop with its
                // percentage.
                if (!tomadaRiskPass) msgErro = SizingSettings.NBR5410RiscoTomada;
                else if (!ipPass) msgErro = SizingSettings.NBR5410IpMenorIb;
                else if (!izPass)
                {
                    msgErro = SizingSettings.NBR5410IzMenorIp;
                }
                else
                {
                    msgErro = duPass ? SizingSettings.NBR5410IzMenorIp : $"{SizingSettings.DuFalha}: {QuedaTensao:F2}%";
                }
                StatusTexto = $"{SizingSettings.StatusReprovado}: {msgErro}";
            }

            // Composicao dos dados de Memoria Isolada
            MemAgrupamento = $"{NcaExibido} cc x {FCA:F2}";
            MemCapacidade = $"{izReal:F1} A (Iz)";
            MemVerificacao = $"Ip: {disjuntorIp} A";
            OnPropertyChanged(nameof(MemAgrupamento)); OnPropertyChanged(nameof(MemCapacidade));
            OnPropertyChanged(nameof(MemVerificacao)); OnPropertyChanged(nameof(MemDu));

            // Buscar Seccoes Calculadas
            double[] disjuntoresPadrao = new double[] { 10, 16, 20, 25, 32, 40, 50, 63, 70, 80, 100, 125, 150, 175, 200, 225, 250, 315, 400 };
            // The suggested breaker is the first standard rating at or above Ib, so 17 A gives 20
            // A; when Ib exceeds 400 A, FirstOrDefault returns 0 and the largest rating is used
            // instead.
            double disjCalc = disjuntoresPadrao.FirstOrDefault(d => d >= CorrenteIb);
            if (disjCalc == 0) disjCalc = disjuntoresPadrao.Last();
            DisjuntorCalc = disjCalc;

            double[] secoesList = ListasPadrao.Secoes.ToArray();
            // 240 mm² is kept when no listed section passes; sections are tried in the order
            // ListasPadrao.Secoes yields them, and the first that carries the suggested breaker
            // (not the adopted one) after FCA and FCT, with a drop of 4 % or less, wins.
            SecaoCalc = 240;
            foreach (double s in secoesList)
            {
                // Outlet circuits are never offered a section below 2.5 mm².
                if (TemTomada && s < 2.5) continue;

                double capaTeo = BuscarIzTabela(s, Isolacao, Metodo, condutoresCarregados, TipoCabo);
                double duTeo = 0;
                if (voltage > 0)
                {
                    duTeo = (fatorK * Comprimento * CorrenteIb * rho / s) / voltage * 100;
                }
                // A section absent from the chosen table has capacity 0 and is passed over.
                // Example: Ib 17 A gives a 20 A breaker; with PVC B1 multipolar, two conductors
                // and both factors 1.00, 1.5 mm² carries 22 A, so it is chosen if its drop is
                // within 4 %.
                if ((capaTeo * FCA * FCT >= disjCalc) && (duTeo <= 4.0))
                {
                    SecaoCalc = s;
                    break;
                }
            }

            // Display Content Generation (Relatorio Grande)
            StringBuilder relatorio = new StringBuilder();
            // The report reuses the values computed above rather than recalculating, so it matches
            // the status and memo strings.
            relatorio.AppendLine($"RELATÓRIO DE MEMÓRIA DE CÁLCULO - {Numero}");
            relatorio.AppendLine(new string('=', 70));
            relatorio.AppendLine($"Função: {Descricao}");
            relatorio.AppendLine($"Potência Construída: {PotenciaVA:F0} VA @ {voltage:F0}V");
            relatorio.AppendLine($"Comprimento Efetivo: {Comprimento:F1}m (Bruto: {ComprimentoBruto:F1}m x Fator: {SizingSettings.FatorComprimento:F2})");
            relatorio.AppendLine($"Circuito Específico: {(TemTomada ? "SIM" : "NÃO")}");
            relatorio.AppendLine();
            relatorio.AppendLine("1. DIMENSIONAMENTO POR CAPACIDADE DE CONDUÇÃO (IZ)");
            relatorio.AppendLine(new string('-', 70));
            relatorio.AppendLine($"• Iz Base: {CorrenteIb:F1} A | Caso: {Metodo} / {Isolacao}");
            relatorio.AppendLine($"• Seção: {secaoTermicaRef} mm² | Fases: {condutoresCarregados}");
            relatorio.AppendLine();
            relatorio.AppendLine($"• FCA: {currentNca} cond. (Nca) -> {FCA:F2} | FCT: {SizingSettings.TemperaturaAmbiente}°C (Ta) -> {FCT:F2}");
            relatorio.AppendLine();
            relatorio.AppendLine($"• Capacidade: {izTabela:F1} A (Nominal) x {FCA:F2} x {FCT:F2} = {izReal:F1} A Calculados");
            relatorio.AppendLine();
            relatorio.AppendLine("2. DIMENSIONAMENTO DE PROTEÇÃO (NBR 5410 - 5.4.4.1)");
            relatorio.AppendLine(new string('-', 70));
            relatorio.AppendLine($"• Ip Adotado: {disjuntorIp} A");
            relatorio.AppendLine();
            relatorio.AppendLine($"• Condição: {CorrenteIb:F1} ≤ {disjuntorIp} ≤ {izReal:F1} -> {(thermalPass ? "OK" : "FALHA")}");
            relatorio.AppendLine($"• Iz Mínima Presumida (dentro dos fatores): {(thermalPass ? "OK" : "FALHA")}");
            relatorio.AppendLine();
            relatorio.AppendLine("3. QUEDA DE TENSÃO (ΔU - NBR 5410 - 6.2.7.1)");
            relatorio.AppendLine(new string('-', 70));
            if (secaoTermicaRef > 0 && voltage > 0)
            {
                relatorio.AppendLine("• Fórmula: ΔU = k * L * I * ρ / S");
                relatorio.AppendLine($"• Variáveis: k={fatorK:F3}, L={Comprimento:F1}m, I={CorrenteIb:F1}A");
                relatorio.AppendLine($"• ρ={rho} (Cobre 20°C), S={secaoTermicaRef}mm² (Seção Adotada), V={voltage:F0}V");
                relatorio.AppendLine($"• Cálculo: ΔU = {fatorK:F3} * {Comprimento:F1} * {CorrenteIb:F1} * {rho} / {secaoTermicaRef} / {voltage:F0} * 100");
                relatorio.AppendLine($"• Cálculo Final: ΔU = {QuedaTensao:F2}% [{(QuedaTensao <= 4.0 ? "OK" : "FALHA")}]");
            }
            else
            {
                relatorio.AppendLine("• Cálculo impossível (Tensão ou Seção nula)");
            }
            relatorio.AppendLine();

            // The outlet block appears only for outlet circuits, the only case in which
            // tomadaRiskPass can be false.
            if (TemTomada)
            {
                relatorio.AppendLine("4. RESTRIÇÃO ESPECÍFICA: CIRCUITO DE TOMADAS");
                relatorio.AppendLine(new string('-', 70));
                relatorio.AppendLine($"• Seção Adotada: {secaoTermicaRef} mm² (Mínimo exigido p/ Tomadas: 2.5 mm²) -> {(tomadaRiskPass ? "OK" : "FALHA")}");
                relatorio.AppendLine();
            }

            relatorio.AppendLine(new string('=', 70));
            relatorio.AppendLine($"RESULTADO TÉCNICO FINAL: {msgErro}");
            relatorio.AppendLine(new string('=', 70));

            // The finished text is assigned last, so its change event fires once, after every
            // other result is already set.
            RelatorioCompleto = relatorio.ToString();

        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters call this without
        /// arguments; explicit names are passed for derived or non-notifying properties.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
