/*
 * Runs conduit work inside Revit's API context when an external event is raised. One run does one
 * of two jobs: it removes the tracked conduits of the last route, or it picks elements and creates
 * conduits for them. For a new route, it checks the settings, collects elements in the way the
 * grouping mode selects, then builds the conduits inside a single transaction. Results and errors
 * go back through the status, busy and save callbacks. All of these callbacks may be null and are
 * only invoked when set.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElviRel.Utils;
using System;
using System.Collections.Generic;

namespace ElviRel.Comandos.Eletrica.CriarConduites
{
    /// <summary>
    /// Revit calls Execute on its API thread, which is why the host sets Settings, the flag and the
    /// callbacks before raising the event.
    /// </summary>
    public class ConduitBuilderEventHandler : IExternalEventHandler
    {
        public ConduitOptions Settings { get; set; }
        /// <summary>
        /// A one-shot request that takes precedence over route creation. When it is set, the next
        /// Execute only deletes and then returns.
        /// </summary>
        public bool PendingDeleteLastRoute { get; set; }

        // Status callbacks
        public Action<string, string> UpdateStatusAction { get; set; }
        /// <summary>
        /// Invoked only after the conduit transaction has committed without throwing, so failed or
        /// cancelled runs do not save settings.
        /// </summary>
        public Action SaveSettingsCallback { get; set; }
        /// <summary>
        /// Receives true just before element selection starts, and false on each exit path after
        /// that point.
        /// </summary>
        public Action<bool> SetBusyCallback { get; set; }

        public void Execute(UIApplication uiapp)
        {
            try
            {
                UIDocument uidoc = uiapp.ActiveUIDocument;
                Document doc = uidoc.Document;

                // 1. DELETE LAST ROUTE BRANCH
                if (PendingDeleteLastRoute)
                {
                    // The flag is cleared before the delete is attempted, so a delete that throws
                    // is not retried on the next raise.
                    PendingDeleteLastRoute = false;
                    try
                    {
                        ConduitRoutingManager.DeleteTrackedConduits(doc);
                        UpdateStatusAction?.Invoke(StringCipher.DecryptString(Module.bfc.hxt, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.bfd.hxv, Module.dh.dux, Module.dg.duv));
                    }
                    catch (Exception ex)
                    {
                        ElviRel.Utils.Logger.Error(StringCipher.DecryptString(Module.bfe.hxx, Module.dh.dux, Module.dg.duv), ex);
                        UpdateStatusAction?.Invoke($"{StringCipher.DecryptString(Module.bff.hxz, Module.dh.dux, Module.dg.duv)}{ex.Message}", StringCipher.DecryptString(Module.bfg.hyb, Module.dh.dux, Module.dg.duv));
                    }
                    // A delete run ends here and never creates a route in the same call.
                    return;
                }

                // 2. CREATE NEW ROUTE
                if (Settings == null)
                {
                    // A missing Settings stops the run before anything is picked. Busy was not set
                    // yet, so it needs no reset here.
                    UpdateStatusAction?.Invoke(StringCipher.DecryptString(Module.bfh.hyd, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.bfi.hyf, Module.dh.dux, Module.dg.duv));
                    return;
                }

                SetBusyCallback?.Invoke(true);
                UpdateStatusAction?.Invoke(StringCipher.DecryptString(Module.bfj.hyh, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.bfk.hyj, Module.dh.dux, Module.dg.duv));

                IList<Element> selElems = null;
                try
                {
                    ElviRel.Utils.Logger.Info($"{StringCipher.DecryptString(Module.bfl.hyl, Module.dh.dux, Module.dg.duv)}{Settings.BuilderMode}");
                    // Selection can be interactive. When the user cancels a pick, Revit throws
                    // OperationCanceledException, which the next catch handles without logging an
                    // error.
                    selElems = GetElements(uidoc, doc, Settings);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    UpdateStatusAction?.Invoke(StringCipher.DecryptString(Module.bfm.hyn, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.bfn.hyp, Module.dh.dux, Module.dg.duv));
                    SetBusyCallback?.Invoke(false);
                    return;
                }
                catch (Exception exSel)
                {
                    ElviRel.Utils.Logger.Error(StringCipher.DecryptString(Module.bfo.hyr, Module.dh.dux, Module.dg.duv), exSel);
                    UpdateStatusAction?.Invoke($"{StringCipher.DecryptString(Module.bfp.hyt, Module.dh.dux, Module.dg.duv)}{exSel.Message}", StringCipher.DecryptString(Module.bfq.hyv, Module.dh.dux, Module.dg.duv));
                    SetBusyCallback?.Invoke(false);
                    return;
                }

                // A null or empty selection stops the run before any transaction is opened.
                if (selElems == null || selElems.Count == 0)
                {
                    UpdateStatusAction?.Invoke(StringCipher.DecryptString(Module.bfr.hyx, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.bfs.hyz, Module.dh.dux, Module.dg.duv));
                    SetBusyCallback?.Invoke(false);
                    return;
                }

                try
                {
                    ConduitRoutingManager routingMng = new ConduitRoutingManager(doc);
                    ElviRel.Utils.Logger.Info($"{StringCipher.DecryptString(Module.bft.hzb, Module.dh.dux, Module.dg.duv)}{Settings.BuilderMode}{StringCipher.DecryptString(Module.bfu.hzd, Module.dh.dux, Module.dg.duv)}{selElems.Count}");

                    // If CreateConduits throws, Commit is never reached. Disposing the started
                    // transaction then rolls back any partial conduits.
                    using (Transaction t = new Transaction(doc, StringCipher.DecryptString(Module.bfv.hzf, Module.dh.dux, Module.dg.duv)))
                    {
                        t.Start();
                        routingMng.CreateConduits(selElems, Settings);
                        t.Commit();
                    }
                    
                    SaveSettingsCallback?.Invoke();
                    // Only in IndividualDevices mode, a non-blank LastRunStatusMessage from the
                    // manager replaces the generic completion status.
                    if (Settings.BuilderMode == ConduitGroupingMode.IndividualDevices && !string.IsNullOrWhiteSpace(routingMng.LastRunStatusMessage))
                    {
                        UpdateStatusAction?.Invoke(routingMng.LastRunStatusMessage, StringCipher.DecryptString(Module.bfw.hzh, Module.dh.dux, Module.dg.duv));
                    }
                    else
                    {
                        UpdateStatusAction?.Invoke(StringCipher.DecryptString(Module.bfx.hzj, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.bfy.hzl, Module.dh.dux, Module.dg.duv));
                    }
                }
                catch (Exception ex)
                {
                    ElviRel.Utils.Logger.Error(StringCipher.DecryptString(Module.bfz.hzn, Module.dh.dux, Module.dg.duv), ex);
                    UpdateStatusAction?.Invoke($"{StringCipher.DecryptString(Module.bga.hzp, Module.dh.dux, Module.dg.duv)}{ex.Message}", StringCipher.DecryptString(Module.bgb.hzr, Module.dh.dux, Module.dg.duv));
                    // Creation failures are reported twice: on the status line and in a modal
                    // dialog.
                    TaskDialog.Show(StringCipher.DecryptString(Module.bgc.hzt, Module.dh.dux, Module.dg.duv), $"{StringCipher.DecryptString(Module.bgd.hzv, Module.dh.dux, Module.dg.duv)}{ex.Message}");
                }
                finally
                {
                    // Busy is cleared here whether creation succeeded or failed.
                    SetBusyCallback?.Invoke(false);
                }
            }
            catch (Exception ex)
            {
                // Catches anything the inner handlers do not, such as a failure while reading
                // ActiveUIDocument or its Document. It logs the exception and shows a dialog.
                ElviRel.Utils.Logger.Error(StringCipher.DecryptString(Module.bge.hzx, Module.dh.dux, Module.dg.duv), ex);
                TaskDialog.Show(StringCipher.DecryptString(Module.bgf.hzz, Module.dh.dux, Module.dg.duv), $"{StringCipher.DecryptString(Module.bgg.iab, Module.dh.dux, Module.dg.duv)}");
            }
        }

        /// <summary>
        /// IExternalEventHandler requires this name. Its text is produced by
        /// StringCipher.DecryptString.
        /// </summary>
        public string GetName() => StringCipher.DecryptString(Module.bgh.iad, Module.dh.dux, Module.dg.duv);

        /// <summary>
        /// Maps the grouping mode to a selection routine. An unrecognised mode returns an empty
        /// list, which Execute reports as nothing selected.
        /// </summary>
        private static IList<Element> GetElements(UIDocument uidoc, Document doc, ConduitOptions options)
        {
            switch (options.BuilderMode)
            {
                case ConduitGroupingMode.IndividualDevices: return ConduitCommands.PickConduitPair(uidoc);
                case ConduitGroupingMode.MultipleDevices: return ConduitCommands.PickMultipleElements(uidoc);
                case ConduitGroupingMode.DevicesInSpaces: return ConduitCommands.GetElementsInPickedSpaces(uidoc, doc);
                default: return new List<Element>();
            }
        }
    }
}
