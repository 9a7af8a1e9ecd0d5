/*
 * A WPF window for a Revit add-in that collects conduit routing options and hands them to a
 * ConduitBuilderEventHandler. It raises an ExternalEvent so that Revit runs the handler when its
 * API can be used. The chosen options live in static fields, so they carry over between instances
 * of the window. Those fields are guarded by settingsLock and stored as a JSON file beside the
 * assembly. The constructor loads that file and pushes the values into the combo boxes. The
 * handler reports back through UpdateStatus, SetBusy and CaptureSettings, and the keyboard
 * shortcuts call the same methods as the buttons.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Reflection;

namespace ElviRel.Comandos.Eletrica.CriarConduites
{
    public partial class CreateConduitsWindow : Window
    {
        /// <summary>
        /// Owned by the caller; the handler reads whatever Settings or flags were set on it before
        /// m_exEvent.Raise.
        /// </summary>
        private readonly UIApplication m_app;
        private readonly ExternalEvent m_exEvent;
        private readonly ConduitBuilderEventHandler m_handler;

        /// <summary>
        /// Resolved on every access from the active UI document, so it always follows whichever
        /// document is active when it is called.
        /// </summary>
        private Document Document => m_app.ActiveUIDocument.Document;

        /// <summary>
        /// Parallel to builderModes: the combo index picks the mode at the same index, so both
        /// arrays must keep the same length and order (one entry each now).
        /// </summary>
        private static readonly string[] builderModeNames = { "Em ângulo reto" };
        private readonly static ConduitGroupingMode[] builderModes = new[] { ConduitGroupingMode.IndividualDevices };

        private List<ConduitTypeInfo> conduitTypes = new List<ConduitTypeInfo>();
        /// <summary>
        /// Kept index-aligned with diameterComboBox's display strings, so a combo index reads the
        /// matching value here.
        /// </summary>
        private List<double> diameters = new List<double>(); // Diâmetros internos (pés)

        /// <summary>
        /// The key is the pressed key plus exact Ctrl and Shift states; Alt is not part of the
        /// lookup.
        /// </summary>
        private Dictionary<(Key key, bool ctrl, bool shift), Action> hotkeys = new();

        /// <summary>
        /// Static, so an edited height survives closing and reopening the window within the
        /// session; it is not written to the JSON file. The default is 2.8 m, about 9.186 ft
        /// internally.
        /// </summary>
        public static double CeilingHeight { get; set; } = UnitUtils.ConvertToInternalUnits(2.8, UnitTypeId.Meters);
        public static double FloorHeight { get; set; } = UnitUtils.ConvertToInternalUnits(0.3, UnitTypeId.Meters);
        /// <summary>
        /// Session-wide copy of the last chosen options, filled from the config file or by
        /// CaptureSettings; hasSavedSettings gates whether ApplySavedSettings uses them.
        /// </summary>
        private static string savedCeilingTypeName;
        private static string savedWallTypeName;
        private static double savedDiameter;
        private static bool savedHasOffsetPath;
        private static bool createMultiTray;
        private static bool hasSavedSettings;

        /// <summary>
        /// Resolved once, by the first window constructed, and reused by every later load and save.
        /// </summary>
        private static string configDirectory;
        private const string ConfigFileName = "config_conduites.json";

        /// <summary>
        /// Guards all the static saved fields, so a load, capture or save reads and writes them as
        /// one consistent set.
        /// </summary>
        private static readonly object settingsLock = new object();

        /// <summary>
        /// Kept in metres and converted to internal feet only in BuildSettings; changed by the
        /// config file or the cluster dialog.
        /// </summary>
        private static double clusterDistanceMeters = 1.0;

        private static ConduitGroupingMode savedBuilderMode = ConduitGroupingMode.IndividualDevices;

        public CreateConduitsWindow(UIApplication uiApp, ExternalEvent exEvent, ConduitBuilderEventHandler handler)
        {
            InitializeComponent();
            m_app = uiApp;
            m_exEvent = exEvent;
            m_handler = handler;

            // Gives the handler its way back into this window: status text, busy overlay and
            // persisting the current choices.
            m_handler.UpdateStatusAction = UpdateStatus;
            m_handler.SetBusyCallback = SetBusy;
            m_handler.SaveSettingsCallback = CaptureSettings;

            if (string.IsNullOrEmpty(configDirectory))
            {
                // Falls back to the app domain base directory when the assembly location yields no
                // directory.
                configDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory;
            }

            builderModeComboBox.ItemsSource = builderModeNames;
            builderModeComboBox.SelectedIndex = 0; // "Em ângulo reto"

            // Order matters: types are listed and index 0 selected, then the file fills the
            // statics, then ApplySavedSettings overrides the selection. The SelectionChanged
            // handlers return early while IsLoaded is false, so these calls do the work
            // explicitly.
            PopularConduitTypes();
            LoadConfigFile();
            ApplySavedSettings();
            UpdateModeVisibility();

            InitializeHotkeys();

            // Exceptions are swallowed so a failed save or file write never stops the window from
            // closing.
            this.Closing += (s, args) => { try { CaptureSettings(); } catch { } };
        }
        /// <summary>
        /// Key.D carries three actions told apart only by modifiers: Ctrl+Shift focuses the service
        /// type, Ctrl alone opens the cluster dialog, and Shift alone cycles the diameter. Click
        /// handlers are called with null arguments because none of them reads sender or args.
        /// </summary>
        private void InitializeHotkeys()
        {
            // Chave: (Key, Ctrl, Shift) -> Ação
            hotkeys = new Dictionary<(Key, bool, bool), Action>
            {
                // Criar rota (Ctrl + Espaço)
                { (Key.Space, true, false), () => Generate_Click(null, null) },

                // ESC: Cancelar edição de altura ou fechar
                { (Key.Escape, false, false), () => { if (heightEditPanel.Visibility == Visibility.Visible) CancelHeight_Click(null, null); else Close_Click(null, null); } },

                // Ângulo em planta e modo (Shift)
                { (Key.F, false, true), () => CycleFloorPlanAngle() },
                { (Key.S, false, true), () => CycleBuilderMode() },
                { (Key.T, false, true), () => ToggleOffsetPath() },

                // Navegação em listas (Shift)
                { (Key.C, false, true), () => CycleCeilingType() },
                { (Key.W, false, true), () => CycleWallType() },

                // Inputs e configurações
                { (Key.D, true, true), () => FocusServiceType() },
                { (Key.D, true, false), () => ClusterSettings_Click(null, null) },
                { (Key.D, false, true), () => CycleDiameter() },
                { (Key.A, false, true), () => ToggleWallAngle() },

                // Desfazer rota (Ctrl + Shift + E)
                { (Key.E, true, true), () => UndoRoute_Click(null, null) },
            };
        }

        private void PopularConduitTypes()
        {
            try
            {
                // On failure the error is logged and an empty list is used, so the window still
                // opens with empty combos and no diameters.
                conduitTypes = ConduitHelper.GetConduitTypes(Document).ToList();
            }
            catch (Exception ex)
            {
                ElviRel.Utils.Logger.Error(StringCipher.DecryptString(Module.PayloadBlock192.Data, Module.dh.dux, Module.dg.duv), ex);
                conduitTypes = new List<ConduitTypeInfo>();
            }

            // Both combos share the same list instance, so ceiling and wall offer the same types.
            ceilingTypeComboBox.ItemsSource = conduitTypes;
            wallTypeComboBox.ItemsSource = conduitTypes;

            if (conduitTypes.Count > 0)
            {
                ceilingTypeComboBox.SelectedIndex = 0;
                wallTypeComboBox.SelectedIndex = 0;
                UpdateDiameterList();
            }
        }

        /// <summary>
        /// Builds the diameter list offered for the chosen ceiling and wall types. For example,
        /// ceiling {16, 20, 25 mm} and wall {20, 25, 32 mm} give {20, 25}, kept in the ceiling's
        /// order.
        /// </summary>
        private void UpdateDiameterList()
        {
            // Filtro Inteligente: Mostra apenas diâmetros aptos nos dois tipos
            var teto = ceilingTypeComboBox.SelectedItem as ConduitTypeInfo;
            // Without a ceiling type the current list and selection are left untouched.
            if (teto == null) return;
            var paredao = wallTypeComboBox.SelectedItem as ConduitTypeInfo;
            // Read before diameters is replaced, because GetSelectedDiameter indexes into the old
            // list.
            double diametroAtual = GetSelectedDiameter();

            bool isDivergente = false;
            if (paredao != null)
            {
                // Values are rounded to 6 decimals of a foot so tiny floating-point differences
                // between the two types do not split equal sizes.
                var setTeto = new HashSet<double>(teto.AvailableDiameters.Select(d => Math.Round(d, 6)));
                var setParedao = new HashSet<double>(paredao.AvailableDiameters.Select(d => Math.Round(d, 6)));
                setTeto.IntersectWith(setParedao);

                var intersectResult = teto.AvailableDiameters.Where(d => setTeto.Contains(Math.Round(d, 6))).ToList();

                if (intersectResult.Count > 0)
                {
                    diameters = intersectResult;
                }
                else
                {
                    // With no size in common, every ceiling size is offered and the mismatch
                    // warning is shown below.
                    diameters = teto.AvailableDiameters.ToList();
                    isDivergente = true;
                }
            }
            else
            {
                diameters = teto.AvailableDiameters.ToList();
            }

            // Labels convert feet to whole millimetres; for example, 0.065617 ft becomes "20mm".
            var displayStrings = diameters.Select(d => Math.Round(UnitUtils.ConvertFromInternalUnits(d, UnitTypeId.Millimeters)).ToString() + "mm").ToList();
            diameterComboBox.ItemsSource = displayStrings;

            // The previous diameter is kept if it is still offered, within 0.0001 ft; otherwise
            // the first entry is selected, or nothing when the list is empty.
            int index = diametroAtual > 0 ? diameters.FindIndex(e => Math.Abs(e - diametroAtual) < 0.0001) : -1;
            diameterComboBox.SelectedIndex = index >= 0 ? index : (displayStrings.Count > 0 ? 0 : -1);

            if (isDivergente)
            {
                // Shows the divergence warning in orange.
                statusText.Text = StringCipher.DecryptString(Module.PayloadBlock202.Data, Module.dh.dux, Module.dg.duv);
                statusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 143, 0)); // Orange
            }
            else if (statusText.Text.StartsWith(StringCipher.DecryptString(Module.PayloadBlock212.Data, Module.dh.dux, Module.dg.duv)))
            {
                statusText.Text = string.Empty;
            }
        }

        /// <summary>
        /// Copies the statics under the lock, then updates the UI outside it.
        /// </summary>
        private void ApplySavedSettings()
        {
            string teto, paredao;
            double diam;
            bool hasOffset, carregado;
            ConduitGroupingMode mode;

            lock (settingsLock)
            {
                carregado = hasSavedSettings;
                teto = savedCeilingTypeName;
                paredao = savedWallTypeName;
                diam = savedDiameter;
                hasOffset = savedHasOffsetPath;
                mode = savedBuilderMode;
            }

            if (!carregado)
                return;

            // Types are matched by name; a saved name absent from the document leaves the default
            // selection.
            var t = conduitTypes.FirstOrDefault(x => x.TypeName == teto);
            if (t != null) ceilingTypeComboBox.SelectedItem = t;

            var p = conduitTypes.FirstOrDefault(x => x.TypeName == paredao);
            if (p != null) wallTypeComboBox.SelectedItem = p;

            UpdateDiameterList();

            if (diameters.Count > 0)
            {
                // Uses exact equality, so the saved value must equal a list entry exactly;
                // otherwise the selection chosen by UpdateDiameterList stays.
                int index = diameters.IndexOf(diam);
                if (index >= 0)
                {
                    diameterComboBox.SelectedIndex = index;
                }
            }

            offsetPathCheckBox.IsChecked = hasOffset;
            int modeIdx = System.Array.IndexOf(builderModes, mode);
            if (modeIdx >= 0) builderModeComboBox.SelectedIndex = modeIdx;
        }

        /// <summary>
        /// Called when the window closes and by the handler through SaveSettingsCallback.
        /// </summary>
        public void CaptureSettings()
        {
            lock (settingsLock)
            {
                savedCeilingTypeName = (ceilingTypeComboBox.SelectedItem as ConduitTypeInfo)?.TypeName;
                savedWallTypeName = (wallTypeComboBox.SelectedItem as ConduitTypeInfo)?.TypeName;
                savedDiameter = GetSelectedDiameter();
                savedHasOffsetPath = offsetPathCheckBox.IsChecked ?? false;
                savedBuilderMode = GetBuilderMode();
                // Set so that the next window opened in this session applies these values.
                hasSavedSettings = true;
            }
            // Called outside the lock because SaveConfigFile takes settingsLock itself.
            SaveConfigFile();
        }

        private void LoadConfigFile()
        {
            try
            {
                // A missing file leaves the static defaults as they are.
                var path = System.IO.Path.Combine(configDirectory, ConfigFileName);
                if (!System.IO.File.Exists(path)) return;

                var json = System.IO.File.ReadAllText(path);
                // Property names match regardless of case, so hand-edited keys such as "diameter"
                // still load.
                var config = System.Text.Json.JsonSerializer.Deserialize<SavedConduitOptions>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (config is null) return;

                // Assigned only after deserialization succeeded, so a malformed file changes
                // nothing.
                lock (settingsLock)
                {
                    savedCeilingTypeName = config.CeilingTypeName;
                    savedWallTypeName = config.WallTypeName;
                    savedDiameter = config.Diameter;
                    clusterDistanceMeters = config.ClusterDistance;
                    createMultiTray = config.CreateMultiTray;
                    savedHasOffsetPath = config.HasOffsetPath;
                    hasSavedSettings = true;

                    // An unknown or missing mode string keeps the previous savedBuilderMode.
                    if (Enum.TryParse<ConduitGroupingMode>(config.BuilderMode, out var parsedMode))
                        savedBuilderMode = parsedMode;
                }

                ElviRel.Utils.Logger.Info(StringCipher.DecryptString(Module.PayloadBlock232.Data, Module.dh.dux, Module.dg.duv) + path + StringCipher.DecryptString(Module.PayloadBlock242.Data, Module.dh.dux, Module.dg.duv));
            }
            catch (Exception ex)
            {
                // Any read or parse failure is logged as a warning and otherwise ignored.
                ElviRel.Utils.Logger.Warn(StringCipher.DecryptString(Module.PayloadBlock252.Data, Module.dh.dux, Module.dg.duv) + ex.Message);
            }
        }

        /// <summary>
        /// Writes the saved statics to the JSON file, overwriting it.
        /// </summary>
        private void SaveConfigFile()
        {
            try
            {
                SavedConduitOptions config;
                lock (settingsLock)
                {
                    // The snapshot is taken under the lock; serialization and disk I/O run after
                    // it is released. The heights are not part of it.
                    config = new SavedConduitOptions
                    {
                        BuilderMode = savedBuilderMode.ToString(),
                        CeilingTypeName = savedCeilingTypeName,
                        WallTypeName = savedWallTypeName,
                        Diameter = savedDiameter,
                        ClusterDistance = clusterDistanceMeters,
                        CreateMultiTray = createMultiTray,
                        HasOffsetPath = savedHasOffsetPath
                    };
                }

                string json = System.Text.Json.JsonSerializer.Serialize(config, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                System.IO.File.WriteAllText(System.IO.Path.Combine(configDirectory, ConfigFileName), json);
            }
            catch (Exception ex)
            {
                // A failure, such as a folder that cannot be written, is only logged.
                ElviRel.Utils.Logger.Warn(StringCipher.DecryptString(Module.PayloadBlock272.Data, Module.dh.dux, Module.dg.duv) + ex.Message);
            }
        }

        /// <summary>
        /// The cluster button appears only for grouped modes; with the single mode now offered it
        /// stays collapsed.
        /// </summary>
        private void UpdateModeVisibility()
        {
            bool isIndividual = GetBuilderMode() == ConduitGroupingMode.IndividualDevices;
            bool isGrouped = !isIndividual;

            clusterSettingsButton.Visibility = isGrouped ? Visibility.Visible : Visibility.Collapsed;
            individualDevicesGroup.Visibility = isIndividual ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BuilderMode_SelectionChanged(object s, SelectionChangedEventArgs e)
        {
            // Skips selection changes raised during construction; the constructor calls
            // UpdateModeVisibility itself.
            if (!this.IsLoaded) return;
            UpdateModeVisibility();
        }

        private void FloorPlanAngle_Checked(object s, RoutedEventArgs e)
        {
        }

        private void WallAngle_Checked(object s, RoutedEventArgs e)
        {
        }

        private void CeilingType_SelectionChanged(object s, SelectionChangedEventArgs e)
        {
            if (!this.IsLoaded) return;
            // A type change can change both the common diameters and whether 45° bends are
            // allowed.
            UpdateDiameterList();
            UpdateAngleAvailability();
        }

        private void WallType_SelectionChanged(object s, SelectionChangedEventArgs e)
        {
            if (!this.IsLoaded) return;
            UpdateDiameterList();
            UpdateAngleAvailability();
        }

        private void Generate_Click(object s, RoutedEventArgs e)
        {
            // In individual mode with an offset path, the build is deferred: the height editor
            // opens first, and ConfirmHeight_Click raises the build.
            if (GetBuilderMode() == ConduitGroupingMode.IndividualDevices && offsetPathCheckBox.IsChecked == true)
            {
                double altura = offsetToCeilingRadio.IsChecked == true ? CeilingHeight : FloorHeight;
                var unId = GetLengthUnit();
                // Shown in the document's length unit; for example, 2.8 m appears as 2.8 in metres
                // or as 280 in centimetres.
                heightTextBox.Text = Math.Round(UnitUtils.ConvertFromInternalUnits(altura, unId), 2).ToString();
                heightUnitLabel.Content = GetUnitLabel(unId);
                ShowHeightEditor(true);
                return;
            }
            RaiseBuild();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void UndoRoute_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before Raise so the handler sees it when Revit runs it.
            m_handler.PendingDeleteLastRoute = true;
            m_exEvent.Raise();
        }

        private void ConfirmHeight_Click(object s, RoutedEventArgs e)
        {
            double dispVal;
            // Commas become dots and the invariant culture is used, so "2,5" and "2.5" both read
            // as 2.5.
            if (double.TryParse(heightTextBox.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out dispVal))
            {
                var unId = GetLengthUnit();
                // The value is read in the document's unit and stored in internal feet.
                var internalVal = UnitUtils.ConvertToInternalUnits(dispVal, unId);
                if (offsetToCeilingRadio.IsChecked == true) CeilingHeight = internalVal;
                else FloorHeight = internalVal;
            }
            // Invalid text leaves the height unchanged, but the build still runs.
            ShowHeightEditor(false);
            RaiseBuild();
        }

        private void CancelHeight_Click(object s, RoutedEventArgs e) { ShowHeightEditor(false); }

        private void RaiseBuild()
        {
            // Settings are assigned before Raise so the handler works with this snapshot.
            m_handler.Settings = BuildSettings();
            m_exEvent.Raise();
        }

        private ConduitOptions BuildSettings()
        {
            var teto = ceilingTypeComboBox.SelectedItem as ConduitTypeInfo;
            var paredao = wallTypeComboBox.SelectedItem as ConduitTypeInfo;

            return new ConduitOptions
            {
                CeilingConduitTypeId = teto?.ConduitType.Id,
                WallConduitTypeId = paredao?.ConduitType.Id,

                ConduitDiameter = GetSelectedDiameter(),

                FloorPlanAngle = GetFloorPlanAngle(),
                WallAngle = GetWallAngle(),
                ConduitOrientation = GetOrientation(),

                ServiceTypeName = serviceTypeTextBox.Text,

                CeilingHeight = CeilingHeight,
                FloorHeight = FloorHeight,
                HasOffsetPath = offsetPathCheckBox.IsChecked == true,
                IsOffsetPathToCeiling = offsetToCeilingRadio.IsChecked == true,

                // Convertemos o valor da Interface (Metros) para as unidades internas do Revit (pés).
                ClusterDistance = UnitUtils.ConvertToInternalUnits(clusterDistanceMeters, UnitTypeId.Meters),
                CreateMultiDerivationsFromTray = createMultiTray,
                BuilderMode = GetBuilderMode(),
                MostRestrictiveAngle = GetMostRestrictiveAngle()
            };
        }

        /// <summary>
        /// Falls back to IndividualDevices when nothing is selected (index -1) or the index is out
        /// of range.
        /// </summary>
        private ConduitGroupingMode GetBuilderMode()
        {
            int idx = builderModeComboBox.SelectedIndex;
            if (idx >= 0 && idx < builderModes.Length)
                return builderModes[idx];
            return ConduitGroupingMode.IndividualDevices;
        }

        private BendLimit GetFloorPlanAngle()
        {
            if (angle90Radio.IsChecked == true) return BendLimit._90Degrees;
            if (angle45Radio.IsChecked == true) return BendLimit._45Degrees;
            // Anything other than 90° or 45°, including the free radio, counts as Free.
            return BendLimit.Free;
        }
        private BendLimit GetWallAngle()
        {
            // The second wall radio means 90°; the first means Free.
            if (wallAngleSecondRadio.IsChecked == true) return BendLimit._90Degrees;
            return BendLimit.Free;
        }
        private RouteOrientation GetOrientation()
        {
            return RouteOrientation.Default;
        }

        private double GetSelectedDiameter()
        {
            int idx = diameterComboBox.SelectedIndex;
            // Returns 0 when nothing is selected; UpdateDiameterList treats 0 as "no previous
            // diameter".
            if (idx < 0 || idx >= diameters.Count) return 0;
            return diameters[idx];
        }

        private AllowedBends GetMostRestrictiveAngle()
        {
            var teto = ceilingTypeComboBox.SelectedItem as ConduitTypeInfo;
            var paredao = wallTypeComboBox.SelectedItem as ConduitTypeInfo;
            // Passes null for a type that is not selected.
            return ConduitTypeInfo.CombineAngles(teto?.SupportedAngles, paredao?.SupportedAngles);
        }

        /// <summary>
        /// Swaps the two panels so exactly one of them is visible.
        /// </summary>
        private void ShowHeightEditor(bool aberto)
        {
            settingsPanel.Visibility = aberto ? Visibility.Collapsed : Visibility.Visible;
            heightEditPanel.Visibility = aberto ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SetBusy(bool busy)
        {
            // Dispatcher.Invoke runs synchronously on the UI thread, so a handler calling from
            // elsewhere blocks until the overlay is updated.
            this.Dispatcher.Invoke(() =>
            {
                busyOverlayGrid.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        private void UpdateStatus(string message, string state)
        {
            this.Dispatcher.Invoke(() =>
            {
                statusText.Text = message;
                summaryText.Text = message;

                // "Sucesso" gives green and "Erro" gives red; any other state, including null,
                // gives gray.
                switch (state)
                {
                    case "Sucesso":
                        statusText.Foreground = System.Windows.Media.Brushes.Green;
                        break;
                    case "Erro":
                        statusText.Foreground = System.Windows.Media.Brushes.Red;
                        break;
                    default:
                        statusText.Foreground = System.Windows.Media.Brushes.Gray;
                        break;
                }
            });
        }

        private void UpdateAngleAvailability()
        {
            var angulo = GetMostRestrictiveAngle();
            // 45° is allowed only when the combined rule is 45°, 90° and 45°, or Any.
            bool is45 = angulo == AllowedBends._45Degrees || angulo == AllowedBends._90And45Degrees || angulo == AllowedBends.Any;

            angle45Radio.IsEnabled = is45;
            // A 45° choice that is no longer allowed falls back to the free angle.
            if (angle45Radio.IsChecked == true && !is45)
                freeAngleRadio.IsChecked = true;

            // Evaluated after that fallback, so it reflects whether 45° is still checked.
            bool showWarning = angle45Radio.IsChecked == true && !is45;
            angleWarningBorder.Visibility = showWarning ? Visibility.Visible : Visibility.Collapsed;
        }

        private Autodesk.Revit.DB.ForgeTypeId GetLengthUnit()
        {
            try
            {
                return Document.GetUnits().GetFormatOptions(Autodesk.Revit.DB.SpecTypeId.Length).GetUnitTypeId();
            }
            catch (Exception ex)
            {
                // If the document units cannot be read, metres are used and a warning is logged.
                ElviRel.Utils.Logger.Warn(StringCipher.DecryptString(Module.PayloadBlock282.Data, Module.dh.dux, Module.dg.duv) + ex.Message);
                return Autodesk.Revit.DB.UnitTypeId.Meters;
            }
        }

        /// <summary>
        /// Label for the height editor: one label each for metres, centimetres and millimetres, and
        /// a default label for any other unit.
        /// </summary>
        private static string GetUnitLabel(Autodesk.Revit.DB.ForgeTypeId unitId)
        {
            if (unitId == Autodesk.Revit.DB.UnitTypeId.Meters) return StringCipher.DecryptString(Module.PayloadBlock292.Data, Module.dh.dux, Module.dg.duv);
            if (unitId == Autodesk.Revit.DB.UnitTypeId.Centimeters) return StringCipher.DecryptString(Module.PayloadBlock302.Data, Module.dh.dux, Module.dg.duv);
            if (unitId == Autodesk.Revit.DB.UnitTypeId.Millimeters) return StringCipher.DecryptString(Module.PayloadBlock312.Data, Module.dh.dux, Module.dg.duv);
            return StringCipher.DecryptString(Module.PayloadBlock322.Data, Module.dh.dux, Module.dg.duv);
        }

        private void CycleFloorPlanAngle()
        {
            if (!this.IsLoaded) return;

            // The cycle order is Free, then 90°, then 45°; 45° is appended only when the types
            // allow it.
            var angulos = new List<BendLimit>
             {
              BendLimit.Free,
              BendLimit._90Degrees
             };

            var regra = GetMostRestrictiveAngle();
            if (regra == AllowedBends._45Degrees ||
                regra == AllowedBends._90And45Degrees ||
                regra == AllowedBends.Any)
                angulos.Add(BendLimit._45Degrees);

            var atual = GetFloorPlanAngle();
            int idx = angulos.IndexOf(atual);
            // If the current angle is not in the list, IndexOf gives -1, so (−1 + 1) % n = 0 and
            // the cycle restarts at Free.
            var proximo = angulos[(idx + 1) % angulos.Count];

            switch (proximo)
            {
                case BendLimit.Free: freeAngleRadio.IsChecked = true; break;
                case BendLimit._90Degrees: angle90Radio.IsChecked = true; break;
                case BendLimit._45Degrees: angle45Radio.IsChecked = true; break;
            }
        }

        private void ToggleWallAngle()
        {
            if (!this.IsLoaded) return;

            // Flips between the two wall-angle radios.
            bool atual = wallAngleFirstRadio.IsChecked == true;
            wallAngleSecondRadio.IsChecked = atual;
            wallAngleFirstRadio.IsChecked = !atual;
        }

        private void CycleDiameter()
        {
            if (!this.IsLoaded || diameterComboBox.Items.Count == 0) return;
            // Wraps to 0 after the last item; with no selection (-1) the next index is 0.
            diameterComboBox.SelectedIndex = (diameterComboBox.SelectedIndex + 1) % diameterComboBox.Items.Count;
        }
        private void CycleCeilingType()
        {
            if (!this.IsLoaded || ceilingTypeComboBox.Items.Count == 0) return;
            ceilingTypeComboBox.SelectedIndex = (ceilingTypeComboBox.SelectedIndex + 1) % ceilingTypeComboBox.Items.Count;
        }

        private void CycleWallType()
        {
            if (!this.IsLoaded || wallTypeComboBox.Items.Count == 0) return;
            wallTypeComboBox.SelectedIndex = (wallTypeComboBox.SelectedIndex + 1) % wallTypeComboBox.Items.Count;
        }

        private void CycleBuilderMode()
        {
            if (!this.IsLoaded || builderModeComboBox.Items.Count == 0) return;
            builderModeComboBox.SelectedIndex = (builderModeComboBox.SelectedIndex + 1) % builderModeComboBox.Items.Count;
        }

        private void ToggleOffsetPath()
        {
            if (!this.IsLoaded) return;

            // Individual mode toggles the offset path; other modes open the cluster dialog
            // instead.
            if (GetBuilderMode() == ConduitGroupingMode.IndividualDevices)
            {
                offsetPathCheckBox.IsChecked = !(offsetPathCheckBox.IsChecked ?? false);
                return;
            }
            ClusterSettings_Click(null, null);
        }

        public void FocusServiceType()
        {
            if (!this.IsLoaded) return;
            serviceTypeTextBox.Focus();
            // Selecting all the text lets typing replace the existing service name.
            serviceTypeTextBox.SelectAll();
        }

        private void ClusterSettings_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is seeded with the current values; only an OK result (true) commits them.
            // They reach the file on the next CaptureSettings.
            var window = new ClusterDistanceDialog(clusterDistanceMeters, createMultiTray) { Owner = this };
            if (window.ShowDialog() == true)
            {
                lock (settingsLock)
                {
                    clusterDistanceMeters = window.ClusterDistanceMeters;
                    createMultiTray = window.CreateMultiDerivationsFromTray;
                }
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Modifiers are read from the keyboard state, and both flags must match exactly, so
            // Ctrl+Shift+Space does not trigger the Ctrl+Space build.
            bool isCtrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            bool isShift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            // Shift+letter is a capital letter while typing in a text box, not a hotkey.
            if (isShift && !isCtrl && e.OriginalSource is TextBox)
                return;

            if (hotkeys.TryGetValue((e.Key, isCtrl, isShift), out var action))
            {
                action();
                // Marking the event handled stops the key from also reaching the focused control.
                e.Handled = true;
            }
        }
    }
}
