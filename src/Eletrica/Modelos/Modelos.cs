/*
 * Holds the lighting-tag settings that System.Text.Json reads and writes, where each property name
 * is the JSON key. Values missing from the JSON keep the defaults set by the initializers, and
 * most numeric settings are stored as text. ExternalEventBase is an abstract Revit
 * IExternalEventHandler that gives its subclasses static helpers: millimetre-to-internal-unit
 * conversion, lenient decimal parsing, facing and edge directions, tag-text reading and a
 * text-length factor.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using ElviRel.Comandos.Eletrica.TagLuminarias;
using static Module;

namespace ElviRel.Comandos.Eletrica.Modelos
{
    /// <summary>
    /// The root settings object. Its nested setting objects start as new instances, so they are not
    /// null unless the JSON sets them to null. mapeamento_luminarias has no initializer and stays
    /// null until it is assigned.
    /// </summary>
    public class LightingSettings
    {
        public string ultima_tag_geral { get; set; }
       
        public string ultima_tag_100w { get; set; }
       
        public string ultimo_modo { get; set; }
        
        public bool usar_100va_para_100w { get; set; }
        
        public GridAdjustments ajustes_4x4 { get; set; } = new GridAdjustments();

        public EdgeOffsets offsets { get; set; } = new EdgeOffsets();

        public IncrementSettings incrementos { get; set; } = new IncrementSettings();

        public List<TagLuminariasWindow.TagMapping> mapeamento_luminarias { get; set; }
        
        public string descricao { get; set; } = StringCipher.DecryptString(Blob20.Data20, CipherKey.Key, CipherIv.Iv);

        public string tolerancia_alinhamento { get; set; } = StringCipher.DecryptString(Blob21.Data21, CipherKey.Key, CipherIv.Iv);
    }

    public class GridAdjustments
    {
        /// <summary>
        /// A write-only convenience: setting it copies one value into both offset_x and offset_y,
        /// while reading it returns only offset_x. JsonIgnore keeps it out of the JSON so it cannot
        /// overwrite the two axes on load.
        /// </summary>
        [JsonIgnore]
        public string offset { get => offset_x; set { offset_x = value; offset_y = value; } }

        public string extra_width { get; set; } = StringCipher.DecryptString(Blob22.Data22, CipherKey.Key, CipherIv.Iv);

        public string offset_x { get; set; } = StringCipher.DecryptString(Blob23.Data23, CipherKey.Key, CipherIv.Iv);

        public string offset_y { get; set; } = StringCipher.DecryptString(Blob24.Data24, CipherKey.Key, CipherIv.Iv);

        public string offset_coluna_menor { get; set; } = StringCipher.DecryptString(Blob25.Data25, CipherKey.Key, CipherIv.Iv);
    }

    public class EdgeOffsets
    {
        /// <summary>
        /// The four edge points start with their default offsets, so every dialog can read them.
        /// </summary>
        public OffsetPoint direita { get; set; } = new OffsetPoint { x = StringCipher.DecryptString(Blob26.Data26, CipherKey.Key, CipherIv.Iv), y = StringCipher.DecryptString(Blob27.Data27, CipherKey.Key, CipherIv.Iv) };
        
        public OffsetPoint esquerda { get; set; } = new OffsetPoint { x = StringCipher.DecryptString(Blob28.Data28, CipherKey.Key, CipherIv.Iv), y = StringCipher.DecryptString(Blob29.Data29, CipherKey.Key, CipherIv.Iv) };
        
        public OffsetPoint cima { get; set; } = new OffsetPoint { x = StringCipher.DecryptString(Blob30.Data30, CipherKey.Key, CipherIv.Iv), y = StringCipher.DecryptString(Blob31.Data31, CipherKey.Key, CipherIv.Iv) };
        
        public OffsetPoint baixo { get; set; } = new OffsetPoint { x = StringCipher.DecryptString(Blob32.Data32, CipherKey.Key, CipherIv.Iv), y = StringCipher.DecryptString(Blob33.Data33, CipherKey.Key, CipherIv.Iv) };
    }

    /// <summary>
    /// Has no defaults, so both coordinates are null on an instance created directly rather than
    /// through EdgeOffsets.
    /// </summary>
    public class OffsetPoint
    {
        public string x { get; set; }
        
        public string y { get; set; }
    }

    public class IncrementSettings
    {
        public string vertical { get; set; } = StringCipher.DecryptString(Blob34.Data34, CipherKey.Key, CipherIv.Iv);

        public string horizontal { get; set; } = StringCipher.DecryptString(Blob35.Data35, CipherKey.Key, CipherIv.Iv);
    }

    // ======================================================================
    //  CLASSE BASE
    // ======================================================================

    public abstract class ExternalEventBase : IExternalEventHandler
    {
        /// <summary>
        /// Revit calls Execute when the ExternalEvent raised for this handler is processed, which
        /// is where model changes through the API are allowed.
        /// </summary>
        public abstract void Execute(UIApplication app);
        public abstract string GetName();

        // ====================================================================
        //  AUXILIARES DE UNIDADES E NOMENCLATURA
        // ====================================================================

        protected static double ToInternalUnitsScaled(double valorEmMilimetros,
                                                      View viewAtiva = null)
        {
            // Converts millimetres to Revit's internal feet. When a view is given the result is
            // multiplied by its scale, so 2 mm on a 1:50 view becomes the model length of 100 mm,
            // keeping an annotation offset the same size on paper.
            double interno = UnitUtils.ConvertToInternalUnits(valorEmMilimetros,
                                                     UnitTypeId.Millimeters);

            if (viewAtiva != null)
                interno *= viewAtiva.Scale;

            return interno;
        }

        protected static double ParseDecimal(string valorFormatado)
        {
            // Replaces one substring with another before parsing. A null input stays null,
            // TryParse then fails, and the method returns 0.
            string valorLimpo = valorFormatado?.Replace(StringCipher.DecryptString(Blob36.Data36, CipherKey.Key, CipherIv.Iv),
                                                         StringCipher.DecryptString(Blob37.Data37, CipherKey.Key, CipherIv.Iv));

            // InvariantCulture makes parsing ignore the machine's regional settings. Unparseable
            // text returns 0, so a bad value cannot be told apart from a real zero.
            if (!double.TryParse(valorLimpo,
                                 NumberStyles.Any,
                                 CultureInfo.InvariantCulture,
                                 out double resultado))
                return 0;

            return resultado;
        }

        /// <summary>
        /// Reduces the element's facing to one of four direction labels.
        /// </summary>
        protected static string GetFacingDirection(FamilyInstance instancia)
        {
            XYZ vetorFrente = instancia.FacingOrientation;

            // Some instances report a zero facing vector, so the heading is rebuilt from the
            // location's rotation angle instead. For example, 90 degrees gives (0, 1).
            if (vetorFrente.IsZeroLength())
            {
                if (instancia.Location is LocationPoint locExata)
                {
                    double anguloRad = locExata.Rotation;
                    vetorFrente = new XYZ(Math.Cos(anguloRad),
                                           Math.Sin(anguloRad), 0);
                }
            }

            // Rounding to 3 decimals clears floating-point noise before the axes are compared.
            double vetorArredondadoX = Math.Round(vetorFrente.X, 3);
            double vetorArredondadoY = Math.Round(vetorFrente.Y, 3);

            // The dominant axis wins. An exact tie, such as 45 degrees, or a vector still at zero
            // falls through to the Y comparison.
            if (Math.Abs(vetorArredondadoX) > Math.Abs(vetorArredondadoY))
            {
                return vetorArredondadoX > 0 ? StringCipher.DecryptString(Blob41.Data41, CipherKey.Key, CipherIv.Iv)
                                              : StringCipher.DecryptString(Blob40.Data40, CipherKey.Key, CipherIv.Iv);
            }

            return vetorArredondadoY > 0 ? StringCipher.DecryptString(Blob39.Data39, CipherKey.Key, CipherIv.Iv)
                                          : StringCipher.DecryptString(Blob38.Data38, CipherKey.Key, CipherIv.Iv);
        }

        /// <summary>
        /// Turns an edge label into a unit vector in the plan. An unrecognized label falls back to
        /// +Y.
        /// </summary>
        protected static XYZ GetDirectionVector(string aresta)
        {
            if (aresta == StringCipher.DecryptString(Blob42.Data42, CipherKey.Key, CipherIv.Iv)) return XYZ.BasisY;
            if (aresta == StringCipher.DecryptString(Blob43.Data43, CipherKey.Key, CipherIv.Iv)) return -XYZ.BasisY;
            if (aresta == StringCipher.DecryptString(Blob44.Data44, CipherKey.Key, CipherIv.Iv)) return -XYZ.BasisX;
            if (aresta == StringCipher.DecryptString(Blob45.Data45, CipherKey.Key, CipherIv.Iv)) return XYZ.BasisX;

            return XYZ.BasisY;
        }

        /// <summary>
        /// Reading TagText can throw Revit's InvalidOperationException. Both that case and a null
        /// text give an empty string, so callers never get null.
        /// </summary>
        protected static string GetTagText(IndependentTag tagAlvo)
        {
            try
            {
                return tagAlvo.TagText ?? string.Empty;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Scales by trimmed text length: 3 characters or fewer gives 1.0, 4 to 8 gives 1.6, and
        /// longer gives 2.2. Example: a 7-character tag gives 1.6. Text made only of whitespace
        /// trims to length 0 and gives 1.0.
        /// </summary>
        protected static double GetLengthFactor(string texto)
        {
            if (string.IsNullOrEmpty(texto)) return 1.0;

            int comprimentoReal = texto.Trim().Length;
            if (comprimentoReal <= 3)
                return 1.0;
            if (comprimentoReal <= 8)
                return 1.6;

            return 2.2;
        }
    }
}
