/*
 * Recolours the tags in Revit's active view by a parameter value read from each tag's host
 * element, or clears their overrides. A window sets the handler's public properties and raises an
 * external event. Revit then calls Execute, which collects the view's IndependentTag elements and,
 * inside one transaction, either resets every tag's graphic overrides or gives each tag a colour
 * from GenerateColor. GenerateColor seeds a Random with a hash of the value, so the same value and
 * palette yield the same colour. Status messages go back to the window through its Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;


namespace ElviRel.Comandos.Geral.ColorirTags
{
    // Modos de Aplicação
    public enum TagTarget { Pintura, Outline }

    // Enumerador para as Paletas
    public enum TagPalette { Pastel, Vibrante, Escuro, Azul, Vermelho, Cinza }

    /// <summary>
    /// Holds its settings as mutable properties that the window writes before raising the event.
    /// Execute reads them only when Revit runs it, so whatever they hold at that moment is what
    /// gets applied.
    /// </summary>
    public class TagColorHandler : IExternalEventHandler
    {
        /// <summary>
        /// Optional. Every status update checks it for null, so the handler still runs without a
        /// window.
        /// </summary>
        public ColorTagsWindow JanelaPrincipal { get; set; }

        // Propriedades
        public string NomeParametro { get; set; } = StringCipher.DecryptString(Module.nx.epv, Module.dh.dux, Module.dg.duv);
        /// <summary>
        /// When true, Execute ignores the palette, target and parameter name, and only removes
        /// overrides.
        /// </summary>
        public bool ModoLimpar { get; set; } = false;
        public TagTarget ModoAplicacao { get; set; } = TagTarget.Pintura;

        // Recebe a paleta
        public TagPalette PaletaEscolhida { get; set; }

        public void Execute(UIApplication uiapp)
        {
            try
            {
                Document doc = uiapp.ActiveUIDocument.Document;
                // Tags are collected and overridden only in this view. Overrides are per view, so
                // other views are unaffected.
                View view = doc.ActiveView;

                // Dispatcher.Invoke routes the update through the dispatcher that owns the
                // window's controls.
                if (JanelaPrincipal != null) JanelaPrincipal.Dispatcher.Invoke(() => { JanelaPrincipal.StatusText.Text = StringCipher.DecryptString(Module.ny.epx, Module.dh.dux, Module.dg.duv); JanelaPrincipal.StatusText.Foreground = System.Windows.Media.Brushes.Gray; });

                List<IndependentTag> tags = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();

                // With no tags the method returns before any transaction is opened, so nothing is
                // written to the document.
                if (tags.Count == 0)
                {
                    if (JanelaPrincipal != null) JanelaPrincipal.Dispatcher.Invoke(() => JanelaPrincipal.StatusText.Text = StringCipher.DecryptString(Module.nz.epz, Module.dh.dux, Module.dg.duv));
                    return;
                }

                // The transaction name depends on the mode. A started transaction left
                // uncommitted, for example by an exception, is rolled back when the using block
                // disposes it.
                using (Transaction t = new Transaction(doc, ModoLimpar ? StringCipher.DecryptString(Module.no.epd, Module.dh.dux, Module.dg.duv) : StringCipher.DecryptString(Module.nn.epb, Module.dh.dux, Module.dg.duv)))
                {
                    t.Start();

                    if (ModoLimpar) // --- LIMPAR ---
                    {
                        // A fresh OverrideGraphicSettings carries no overrides, so applying it
                        // resets each tag to the view's normal graphics.
                        OverrideGraphicSettings clean = new OverrideGraphicSettings();
                        foreach (IndependentTag tag in tags) view.SetElementOverrides(tag.Id, clean);
                        t.Commit();
                        if (JanelaPrincipal != null) JanelaPrincipal.Dispatcher.Invoke(() => JanelaPrincipal.StatusText.Text = StringCipher.DecryptString(Module.oa.eqb, Module.dh.dux, Module.dg.duv));
                    }
                    else
                    {
                        FillPatternElement solidFill = null;
                        // Only fill mode needs a solid pattern; outline mode sets the line colour
                        // alone.
                        if (ModoAplicacao == TagTarget.Pintura)
                        {
                            solidFill = FindSolidFill(doc);
                            // Without a solid pattern the colour fill can't show. The user is
                            // told, the still-empty transaction is rolled back and no tag changes.
                            if (solidFill == null) { TaskDialog.Show(StringCipher.DecryptString(Module.np.epf, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.nq.eph, Module.dh.dux, Module.dg.duv)); t.RollBack(); return; }
                        }

                        // Maps each parameter value to its colour for this run, so repeated values
                        // skip rehashing and reseeding.
                        Dictionary<string, Color> cache = new Dictionary<string, Color>();
                        int processed = 0;

                        foreach (IndependentTag tag in tags)
                        {
                            // Only the first id the set yields is read. A tag with no local tagged
                            // element is skipped.
                            ISet<ElementId> taggedIds = tag.GetTaggedLocalElementIds();
                            if (taggedIds.Count == 0) continue;
                            Element host = doc.GetElement(taggedIds.First());
                            if (host == null) continue;

                            string val = GetParamValue(host, NomeParametro);
                            // Tags whose value comes back null or empty keep whatever overrides
                            // they already had.
                            if (string.IsNullOrEmpty(val)) continue;

                            if (!cache.ContainsKey(val)) cache[val] = GenerateColor(val);
                            Color c = cache[val];

                            // SetElementOverrides replaces the tag's whole override set, so a tag
                            // coloured earlier in the other mode loses that colour.
                            OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                            if (ModoAplicacao == TagTarget.Pintura)
                            {
                                ogs.SetSurfaceForegroundPatternId(solidFill.Id);
                                ogs.SetSurfaceForegroundPatternColor(c);
                            }
                            else // Outline
                            {
                                ogs.SetProjectionLineColor(c);
                            }
                            view.SetElementOverrides(tag.Id, ogs);
                            // Counts tags coloured, not distinct values; the count feeds the final
                            // status message.
                            processed++;
                        }
                        t.Commit();

                        if (JanelaPrincipal != null)
                            JanelaPrincipal.Dispatcher.Invoke(() => JanelaPrincipal.StatusText.Text = StringCipher.DecryptString(Module.bwc.jfu, Module.dh.dux, Module.dg.duv) + processed + StringCipher.DecryptString(Module.bwd.jfw, Module.dh.dux, Module.dg.duv));
                        if (JanelaPrincipal != null) JanelaPrincipal.Dispatcher.Invoke(() => JanelaPrincipal.StatusText.Foreground = System.Windows.Media.Brushes.Green);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and shown in the window, with the exception's text appended to
                // a fixed prefix.
                ElviRel.Utils.Logger.Error(StringCipher.DecryptString(Module.nr.epj, Module.dh.dux, Module.dg.duv), ex);
                if (JanelaPrincipal != null) JanelaPrincipal.Dispatcher.Invoke(() => JanelaPrincipal.StatusText.Text = StringCipher.DecryptString(Module.bwe.jfy, Module.dh.dux, Module.dg.duv) + ex.Message);
            }
        }

        /// <summary>
        /// Name Revit uses to identify this external event handler.
        /// </summary>
        public string GetName() => StringCipher.DecryptString(Module.ns.epl, Module.dh.dux, Module.dg.duv);

        // --- CÉREBRO DAS CORES ---
        static int GetHash(string text) { int hash = 5381; foreach (char c in text) hash = ((hash << 5) + hash) + c; return hash; }

        /// <summary>
        /// GetHash seeds the generator, so each value maps to a fixed sequence of draws; for "A"
        /// the seed is 5381 * 33 + 65 = 177638. Long values overflow the int hash, which in an
        /// unchecked context only changes the seed. The palette then sets the range each channel is
        /// drawn from.
        /// </summary>
        internal Color GenerateColor(string input)
        {
            Random r = new Random(GetHash(input));
            // These zeros (black) remain only if PaletaEscolhida holds no defined TagPalette
            // value. Left unset, the property is Pastel, the enum's zero value.
            byte rb = 0, gb = 0, bb = 0;

            // Lógica Baseada na Paleta Escolhida
            switch (PaletaEscolhida)
            {
                case TagPalette.Pastel: // Cores claras e misturadas (Original)
                    // Next's upper bound is exclusive, so each channel falls between 180 and 255
                    // and fits a byte.
                    rb = (byte)r.Next(180, 256);
                    gb = (byte)r.Next(180, 256);
                    bb = (byte)r.Next(180, 256);
                    break;

                case TagPalette.Vibrante: // Cores saturadas (canais isolados)
                    // One channel is drawn from 0-49 and two from 150-254, since 255 is excluded
                    // here.
                    List<int> channels = new List<int> {
                        r.Next(0, 50),    // Um fraco
                        r.Next(150, 255),  // Um forte
                        r.Next(150, 255)   // Outro forte
                    };
                    // Embaralha quem é forte e quem é fraco
                    List<int> shuffled = channels.OrderBy(x => r.Next()).ToList();
                    // Sorting by fresh random keys shuffles which of red, green and blue gets the
                    // weak channel, and the seed still decides the result.
                    rb = (byte)shuffled[0];
                    gb = (byte)shuffled[1];
                    bb = (byte)shuffled[2];
                    break;

                case TagPalette.Escuro: // Cores médias/escuras
                    rb = (byte)r.Next(50, 150);
                    gb = (byte)r.Next(50, 150);
                    bb = (byte)r.Next(50, 150);
                    break;

                case TagPalette.Azul: // Variações de Azul/Ciano/Violeta
                    rb = (byte)r.Next(0, 100);
                    gb = (byte)r.Next(100, 200);
                    bb = (byte)r.Next(180, 256);
                    break;

                case TagPalette.Vermelho: // Variações Quentes
                    rb = (byte)r.Next(180, 256);
                    gb = (byte)r.Next(50, 150);
                    bb = (byte)r.Next(0, 100);
                    break;

                case TagPalette.Cinza: // Tons de cinza
                    // A single draw from 100-219 is used for all three channels, so the result is
                    // a neutral grey.
                    byte gray = (byte)r.Next(100, 220);
                    rb = gray; gb = gray; bb = gray;
                    break;
            }
            return new Color(rb, gb, bb);
        }

        /// <summary>
        /// Returns the first pattern that is a solid fill or whose name matches either of two
        /// names, ignoring case, or null if none matches.
        /// </summary>
        FillPatternElement FindSolidFill(Document doc)
        {
            var fillPatterns = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>();
            foreach (var p in fillPatterns)
            {
                var pat = p.GetFillPattern();
                if (pat != null && pat.IsSolidFill) return p;
                if (p.Name.Equals(StringCipher.DecryptString(Module.nt.epn, Module.dh.dux, Module.dg.duv), StringComparison.OrdinalIgnoreCase) || p.Name.Equals(StringCipher.DecryptString(Module.nu.epp, Module.dh.dux, Module.dg.duv), StringComparison.OrdinalIgnoreCase)) return p;
            }
            return null;
        }

        internal string GetParamValue(Element elem, string paramName)
        {
            // Looks on the instance first, then for the same name on the element's type. Names
            // must match exactly.
            Parameter p = elem.LookupParameter(paramName);
            if (p == null) { Element type = elem.Document.GetElement(elem.GetTypeId()); if (type != null) p = type.LookupParameter(paramName); }
            // A missing or valueless parameter returns a fixed string instead of being read.
            if (p == null || !p.HasValue) return StringCipher.DecryptString(Module.nv.epr, Module.dh.dux, Module.dg.duv);

            switch (p.StorageType)
            {
                // AsString can return null, and Execute treats that as no value.
                case StorageType.String: return p.AsString();
                case StorageType.Integer: return p.AsInteger().ToString();
                // Doubles, in Revit's internal units, are rounded to two places and formatted with
                // the current culture. For example, 2.004 and 2.0 both give "2" and so share a
                // colour.
                case StorageType.Double: return Math.Round(p.AsDouble(), 2).ToString();
                // ElementId and other storage types all return one fixed string, so they are not
                // told apart.
                default: return StringCipher.DecryptString(Module.nw.ept, Module.dh.dux, Module.dg.duv);
            }
        }
    }
}
