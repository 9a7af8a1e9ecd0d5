namespace ElviRel.eTraduz
{
    /// <summary>
    /// User texts shared by the tools. The three routing texts name the family a device needs when
    /// it has no usable conduit connector (ConduitFamilyNames.ResolveFamilyName picks one).
    /// </summary>
    public static partial class MensagensTexto
    {
        public const string PipeRoutingDescentAction1 = "com conector de conduíte posicionado (o conector atual é de referência)";

        public const string PipeRoutingDescentAction2 = "com conector de conduíte (a família atual só tem conector elétrico)";

        public const string PipeRoutingDescentAction3 = "com conector de conduíte";
    }
}
