/*
 * A plain data holder for one circuit's number, phase count, neutral, earth and return flags,
 * conductor counts and phase gauge. It has no behaviour, so keeping the flags consistent with the
 * counts rests on whoever fills it.
 */
#nullable disable
#pragma warning disable

namespace ElviRel.Comandos.Eletrica.DimensionarCircuitos;

internal class WiringOptions
{
	public string Numero { get; set; }

	public int Fases { get; set; }

	public bool TemNeutro { get; set; }

	public bool TemTerra { get; set; }

	public bool TemRetorno { get; set; }

	public int QtdRetornos { get; set; }

	public int QtdNeutros { get; set; }

	public int QtdTerras { get; set; }

	public int QtdFases { get; set; }

	public double BitolaFase { get; set; }
}
