/*
 * Holds the circuit-sizing settings as static properties, shared by every reader in the process,
 * together with fixed defaults, colours and check texts. The settings window reads the mutable
 * properties when it opens and overwrites them on apply.
 */
#nullable disable
#pragma warning disable

namespace ElviRel.Comandos.Eletrica.DimensionarCircuitos;

internal static class SizingSettings
{
	public static string ParametroSecao { get; set; } = StringCipher.DecryptString(Module.ConstantBlock43.Bytes, Module.dh.dux, Module.dg.duv);

	/// <summary>
	/// The starting length factor of 1.2 is what the settings window shows first.
	/// </summary>
	public static double FatorComprimento { get; set; } = 1.2;

	/// <summary>
	/// The starting temperature of 30 is one of the combo's values, so the window opens with it
	/// selected.
	/// </summary>
	public static int TemperaturaAmbiente { get; set; } = 30;

	public static bool AgruparTerra { get; set; } = false;

	/// <summary>
	/// The settings window sets this back to true on every apply, so it cannot be turned off from
	/// there.
	/// </summary>
	public static bool LuminariaRecebeNeutro { get; set; } = true;

	public static bool LuminariaRecebeTerra { get; set; } = true;

	public static bool InterruptorRecebeNeutro { get; set; } = false;

	public static bool InterruptorRecebeTerra { get; set; } = false;

	/// <summary>
	/// With the default true, the window opens with the fixed return-section radio checked.
	/// </summary>
	public static bool SecaoRetornoFixa15 { get; set; } = true;

	// Defaults of a new circuit: PVC cable in conduit embedded in masonry (method B1).
	public const string PVC = "PVC";

	public static string DefaultIsolacao { get; set; } = PVC;

	public static string DefaultTipoCabo { get; set; } = "Uni ou multipolares";

	public static string DefaultMetodo { get; set; } = "B1";

	// Colours of the memory panel and of the table rows, passing or failing.
	public const string CorFundoPainelOk = "#E8F5E9";

	public const string CorFundoPainelErro = "#FFEBEE";

	public const string CorLinhaTabelaOk = "#FFFFFF";

	public const string CorLinhaTabelaErro = "#FFCDD2";

	// Status and check texts.
	public const string VerOk = "DIMENSIONAMENTO PASSOU";

	public const string StatusVerificado = "VERIFICADO";

	public const string StatusReprovado = "REPROVADO";

	public const string NBR5410RiscoTomada = "Circuito de tomadas abaixo de 2,5 mm² (NBR 5410)";

	public const string NBR5410IpMenorIb = "Disjuntor menor que a corrente de projeto (Ip < Ib)";

	public const string NBR5410IzMenorIp = "Capacidade do cabo menor que o disjuntor (Iz < Ip)";

	public const string DuFalha = "Queda de tensão acima de 4%";
}
