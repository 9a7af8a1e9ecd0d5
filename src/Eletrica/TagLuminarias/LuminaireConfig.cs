/*
 * Defines the JSON-serialized settings for luminaire tagging: position offsets for four
 * directions, each held as a string x/y pair, a map from family names to tag names, and a few text
 * fields. Every member has a default, so a new instance is complete without a file.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElviRel.Comandos.Eletrica.TagLuminarias
{
    /// <summary>
    /// Representa os deltas de posição (offsets) em cada direção
    /// </summary>
    internal class OffsetSettings
    {
        /// <summary>
        /// Only this direction is renamed in JSON; the other three keep their property names as
        /// keys, so the object serializes as cima, baixo, esquerda, direita.
        /// </summary>
        [JsonPropertyName("cima")]
        public OffsetValue Top { get; set; } = new OffsetValue { x = "1.0", y = "0.25" };
        public OffsetValue baixo { get; set; } = new OffsetValue { x = "-1.0", y = "-0.25" };
        public OffsetValue esquerda { get; set; } = new OffsetValue { x = "-1.75", y = "0.15" };
        public OffsetValue direita { get; set; } = new OffsetValue { x = "1.75", y = "-0.15" };
    }

    internal class OffsetValue
    {
        /// <summary>
        /// Coordinates are kept as text, so no numeric check happens on load or save.
        /// </summary>
        public string x { get; set; }
        public string y { get; set; }
    }

    /// <summary>
    /// Classe principal que representa a configuração do TagLuminárias
    /// </summary>
    internal class LuminaireConfig
    {
        public OffsetSettings offsets { get; set; } = new OffsetSettings();
        public Dictionary<string, string> mapeamento_familias { get; set; } = new Dictionary<string, string>();
        public string tag_ajuste { get; set; } = "317855";
        public string ultimo_modo { get; set; } = "TOMADA";
        public string descricao { get; set; } = "Configurado Manualmente";
    }
}
