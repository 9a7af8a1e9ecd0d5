#nullable disable
#pragma warning disable

namespace ElviRel.Comandos.Eletrica.DimensionarCircuitos;

/// <summary>
/// Process-wide settings shared by the dialog and the sizing code; they live only in memory and
/// return to these defaults when the host restarts.
/// </summary>
internal static class SizingSettings
{
	public static string ParametroSecao { get; set; } = StringCipher.DecryptString(Module.ConstantBlock43.Bytes, Module.dh.dux, Module.dg.duv);

	/// <summary>
	/// Multiplier on circuit length, for example 10 m measured becomes 12 m at 1.2.
	/// </summary>
	public static double FatorComprimento { get; set; } = 1.2;

	public static int TemperaturaAmbiente { get; set; } = 30;

	public static bool AgruparTerra { get; set; } = false;

	/// <summary>
	/// Set only in code; the dialog has no control for it and always leaves it true.
	/// </summary>
	public static bool LuminariaRecebeNeutro { get; set; } = true;

	public static bool LuminariaRecebeTerra { get; set; } = true;

	public static bool InterruptorRecebeNeutro { get; set; } = false;

	public static bool InterruptorRecebeTerra { get; set; } = false;

	public static bool SecaoRetornoFixa15 { get; set; } = true;
}
