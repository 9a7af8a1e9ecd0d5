/*
 * Shared definitions for conduit creation: public enums for how devices are grouped, which bends
 * are limited or allowed and which route orientation to use; internal routing thresholds, reasons
 * a conduit is skipped and the names of routing stages; and a set of panel label strings.
 */
namespace ElviRel.Comandos.Eletrica.CriarConduites
{
	public enum ConduitGroupingMode
	{
		IndividualDevices,
		MultipleDevices,
		DevicesInSpaces
	}

	public enum BendLimit
	{
		Free,
		_90Degrees,
		_45Degrees
	}

	public enum AllowedBends
	{
		None,
		_90Degrees,
		_45Degrees,
		_90And45Degrees,
		Any
	}

	public enum RouteOrientation
	{
		Default,
		Horizontal,
		Vertical
	}
}

namespace ElviRel.Comandos.Eletrica.CriarConduites.Routing
{
	internal static class RoutingThresholds
	{
		/// <summary>
		/// Lengths here are in feet and the angle in radians, as their suffixes state; the dot
		/// thresholds all lie between 0 and 1.
		/// </summary>
		public const double ClusterThresholdManhattanXyFt = 0.16404199475065617;

		public const double MinSegmentLengthFt = 0.00328;

		public const double MinFittingAngleRadians = 0.08726646259971647;

		public const double VerticalDirectionZThreshold = 0.9;

		public const double MinHorizontalAlignmentDot = 0.75;

		public const double MinHorizontalEndpointApproachFt = 0.328;

		public const double DestinationAxisAlignmentDotThreshold = 0.95;

		public const double DestinationAxisAlignmentDecisionEpsilon = 1E-09;

		public const double DotProductClampEpsilon = 1E-09;
	}

	/// <summary>
	/// Values are explicit, so declaration order does not set them: NoConduitConnector is 6
	/// although declared third.
	/// </summary>
	internal enum ConduitSkipReason
	{
		Unknown = 0,
		LinkedElement = 1,
		MissingConnector = 2,
		NoConduitConnector = 6,
		CoincidentEndpoints = 3,
		SegmentTooShort = 4,
		AngleTooSmallForFitting = 5,
		OddEndpointDrop = 7,
		InvalidGeometryCandidate = 8
	}

	internal enum RoutingStage
	{
		Input,
		Cluster,
		Sort,
		Pair,
		Route,
		Build
	}
}

namespace ElviRel.Utils
{
	public static class LabelText
	{
		public static class PanelLabels
		{
			/// <summary>
			/// These are const, so callers compile the text in and must be rebuilt when it changes.
			/// </summary>
			public const string PotenciaReal = "Potência real";

			public const string Tensao = "Tensão";

			public const string IdComando = "ID do comando";

			public const string CorrenteAparente = "Corrente aparente";

			public const string NumeroPolos = "Número de polos";

			public const string NomeCarga = "Nome da carga";

			public const string FatorPotencia = "Fator de potência";
		}
	}
}
