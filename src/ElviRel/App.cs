/*
 * Builds the add-in's ribbon when Revit loads it. OnStartup creates one tab with three panels and
 * fills them through three helpers. CriarBotaoEntrar builds a split button whose tooltip and
 * description depend on the login check at startup, CriarBotao adds single push buttons, and
 * CriarMenu adds pulldown menus from arrays of five-string tuples. Every button points at this
 * assembly's file path and gets its icon from LoadImage, which returns null on failure instead of
 * throwing. Every shown string comes from StringCipher.DecryptString, always called with the same
 * two trailing Module arguments.
 */
using Autodesk.Revit.UI;
using System;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace ElviRel
{
    /// <summary>
    /// Revit creates this class as the add-in's entry point; it has no fields, so each startup step
    /// works only from the UIControlledApplication passed in.
    /// </summary>
    public class App : IExternalApplication
    {
        // ── OnStartup ────────────────────────────────────────────────────────
        public Result OnStartup(UIControlledApplication application)
        {
            // The tab name is resolved once and reused for every CreateRibbonPanel call below, so
            // all panels land on the same tab.
            string tab = StringCipher.DecryptString(Module.dl.dvf, Module.dh.dux, Module.dg.duv);
            // CreateRibbonTab throws if the tab cannot be created, for example when the name is
            // already taken; the catch only logs, so startup goes on and the panels are added to
            // the existing tab.
            try { application.CreateRibbonTab(tab); }
            catch (Exception) { Utils.Logger.Info(StringCipher.DecryptString(Module.dm.dvh, Module.dh.dux, Module.dg.duv) + tab + StringCipher.DecryptString(Module.dn.dvj, Module.dh.dux, Module.dg.duv)); }

            // Path of the loaded add-in assembly; each PushButtonData gets it so Revit loads every
            // command class from this same file.
            string appPath = Assembly.GetExecutingAssembly().Location;

            // Panels appear on the tab in creation order: authentication first, then
            // configuration, then navigation.
            var panelAutenticacao = application.CreateRibbonPanel(tab, StringCipher.DecryptString(Module.dp.dvl, Module.dh.dux, Module.dg.duv));
            // Title is set apart from the name given to CreateRibbonPanel, so the shown caption
            // can differ from the panel's internal name.
            panelAutenticacao.Title = StringCipher.DecryptString(Module.dq.dvn, Module.dh.dux, Module.dg.duv);
            // The login state is read only here, so the split button's texts reflect the state at
            // startup and are not rebuilt by this class after a later login or logout.
            CriarBotaoEntrar(panelAutenticacao, appPath);

            // Each CriarBotao call on this panel passes name, label, path, command class, image
            // file and tooltip, in that order.
            var panelConfig = application.CreateRibbonPanel(tab, StringCipher.DecryptString(Module.dr.dvp, Module.dh.dux, Module.dg.duv));
            CriarBotao(panelConfig, StringCipher.DecryptString(Module.ds.dvr, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.dt.dvt, Module.dh.dux, Module.dg.duv), appPath,
                StringCipher.DecryptString(Module.du.dvv, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.dv.dvx, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.dw.dvz, Module.dh.dux, Module.dg.duv));
            CriarBotao(panelConfig, StringCipher.DecryptString(Module.dx.dwb, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.dy.dwd, Module.dh.dux, Module.dg.duv), appPath,
                StringCipher.DecryptString(Module.dz.dwf, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.ea.dwh, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.eb.dwj, Module.dh.dux, Module.dg.duv));
            CriarBotao(panelConfig, StringCipher.DecryptString(Module.ec.dwl, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.ed.dwn, Module.dh.dux, Module.dg.duv), appPath,
                StringCipher.DecryptString(Module.ee.dwp, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.ef.dwr, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.eg.dwt, Module.dh.dux, Module.dg.duv));
            CriarBotao(panelConfig, StringCipher.DecryptString(Module.eh.dwv, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.ei.dwx, Module.dh.dux, Module.dg.duv), appPath,
                StringCipher.DecryptString(Module.ej.dwz, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.ek.dxb, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.el.dxd, Module.dh.dux, Module.dg.duv));

            // The navigation panel mixes pulldown menus and a plain button; items appear in the
            // order of the calls.
            var panelNav = application.CreateRibbonPanel(tab, StringCipher.DecryptString(Module.em.dxf, Module.dh.dux, Module.dg.duv));
            // Each tuple is name, label, command class, image file and tooltip, matching the field
            // order CriarMenu deconstructs; this menu gets seven entries.
            CriarMenu(panelNav, StringCipher.DecryptString(Module.en.dxh, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.eo.dxj, Module.dh.dux, Module.dg.duv), appPath,
                StringCipher.DecryptString(Module.ep.dxl, Module.dh.dux, Module.dg.duv), new[] {
                    (StringCipher.DecryptString(Module.eq.dxn, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.er.dxp, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.es.dxr, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.et.dxt, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.eu.dxv, Module.dh.dux, Module.dg.duv)),
                    (StringCipher.DecryptString(Module.ev.dxx, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.ew.dxz, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.ex.dyb, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.ey.dyd, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.ez.dyf, Module.dh.dux, Module.dg.duv)),
                    (StringCipher.DecryptString(Module.fa.dyh, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.fb.dyj, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.fc.dyl, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.fd.dyn, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.fe.dyp, Module.dh.dux, Module.dg.duv)),
                    (StringCipher.DecryptString(Module.ff.dyr, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.fg.dyt, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.fh.dyv, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.fi.dyx, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.fj.dyz, Module.dh.dux, Module.dg.duv)),
                    (StringCipher.DecryptString(Module.fk.dzb, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.fl.dzd, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.fm.dzf, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.fn.dzh, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.fo.dzj, Module.dh.dux, Module.dg.duv)),
                    (StringCipher.DecryptString(Module.hu.edv, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.hv.edx, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.hw.edz, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.hx.eeb, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.hy.eed, Module.dh.dux, Module.dg.duv)),
                    (StringCipher.DecryptString(Module.hz.eef, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.ia.eeh, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.ib.eej, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.ic.eel, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.id.een, Module.dh.dux, Module.dg.duv)),
                });
            // A standalone button placed between the first and second pulldown menus.
            CriarBotao(panelNav, StringCipher.DecryptString(Module.fp.dzl, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.fq.dzn, Module.dh.dux, Module.dg.duv), appPath,
                StringCipher.DecryptString(Module.fr.dzp, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.fs.dzr, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.ft.dzt, Module.dh.dux, Module.dg.duv));

            // The array reaches CriarMenu through its params parameter; an empty array would still
            // create the pulldown, just with no entries.
            CriarMenu(panelNav, StringCipher.DecryptString(Module.fu.dzv, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.fv.dzx, Module.dh.dux, Module.dg.duv), appPath,
                StringCipher.DecryptString(Module.fw.dzz, Module.dh.dux, Module.dg.duv), new[] {
                    (StringCipher.DecryptString(Module.fx.eab, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.fy.ead, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.fz.eaf, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.ga.eah, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.gb.eaj, Module.dh.dux, Module.dg.duv)),
                    (StringCipher.DecryptString(Module.gc.eal, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.gd.ean, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.ge.eap, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.gf.ear, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.gg.eat, Module.dh.dux, Module.dg.duv)),
                });
            // Last item on the navigation panel, a two-entry menu built the same way.
            CriarMenu(panelNav, StringCipher.DecryptString(Module.gh.eav, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.gi.eax, Module.dh.dux, Module.dg.duv), appPath,
                StringCipher.DecryptString(Module.gj.eaz, Module.dh.dux, Module.dg.duv), new[] {
                    (StringCipher.DecryptString(Module.gk.ebb, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.gl.ebd, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.gm.ebf, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.gn.ebh, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.go.ebj, Module.dh.dux, Module.dg.duv)),
                    (StringCipher.DecryptString(Module.gp.ebl, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.gq.ebn, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.gr.ebp, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.gs.ebr, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.gt.ebt, Module.dh.dux, Module.dg.duv)),
                });

            // Succeeded is returned even when the tab already existed or an icon failed to load,
            // because both failures are only logged.
            return Result.Succeeded;
        }

        /// <summary>
        /// Nothing is released on shutdown, since the class keeps no state of its own.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;

        // ── Helpers ───────────────────────────────────────────────────────────

        private void CriarBotaoEntrar(RibbonPanel panel, string path)
        {
            // The login check runs once; its result picks the tooltip text and decides whether a
            // LongDescription is added.
            bool isAuth = Auth.AuthService.dst();

            var splitData = new SplitButtonData(StringCipher.DecryptString(Module.gu.ebv, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.gv.ebx, Module.dh.dux, Module.dg.duv));
            // The pattern match returns quietly when AddItem yields anything other than a
            // SplitButton, so no children are added and no exception is raised.
            if (panel.AddItem(splitData) is not SplitButton btn) return;

            // IsSynchronizedWithCurrentItem=false faz o botão sempre chamar o comando clicado,
            // em vez de re-executar o último item selecionado.
            btn.IsSynchronizedWithCurrentItem = false;

            // Two tooltip variants: the first when logged in, the second when not.
            string labelEntrar = isAuth ? StringCipher.DecryptString(Module.gx.ecb, Module.dh.dux, Module.dg.duv) : StringCipher.DecryptString(Module.gw.ebz, Module.dh.dux, Module.dg.duv);

            var entrarData = new PushButtonData(StringCipher.DecryptString(Module.gy.ecd, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.gz.ecf, Module.dh.dux, Module.dg.duv), path, StringCipher.DecryptString(Module.ha.ech, Module.dh.dux, Module.dg.duv))
            {
                LargeImage  = LoadImage(StringCipher.DecryptString(Module.hb.ecj, Module.dh.dux, Module.dg.duv)),
                ToolTip     = labelEntrar,
            };
            // The extended description is attached only when not logged in; when logged in the
            // button shows just the tooltip.
            if (!isAuth) entrarData.LongDescription = StringCipher.DecryptString(Module.hc.ecl, Module.dh.dux, Module.dg.duv);
            // Children appear in the dropdown in AddPushButton call order, so this one is first.
            btn.AddPushButton(entrarData);

            var meusData = new PushButtonData(StringCipher.DecryptString(Module.hd.ecn, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.he.ecp, Module.dh.dux, Module.dg.duv), path, StringCipher.DecryptString(Module.hf.ecr, Module.dh.dux, Module.dg.duv))
            {
                LargeImage  = LoadImage(StringCipher.DecryptString(Module.hg.ect, Module.dh.dux, Module.dg.duv)),
                ToolTip     = StringCipher.DecryptString(Module.hh.ecv, Module.dh.dux, Module.dg.duv),
            };
            btn.AddPushButton(meusData);

            var sairData = new PushButtonData(StringCipher.DecryptString(Module.hi.ecx, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.hj.ecz, Module.dh.dux, Module.dg.duv), path, StringCipher.DecryptString(Module.hk.edb, Module.dh.dux, Module.dg.duv))
            {
                LargeImage  = LoadImage(StringCipher.DecryptString(Module.hl.edd, Module.dh.dux, Module.dg.duv)),
                ToolTip     = StringCipher.DecryptString(Module.hm.edf, Module.dh.dux, Module.dg.duv),
            };
            // Third and last child of the split button.
            btn.AddPushButton(sairData);
        }

        /// <summary>
        /// Adds one push button to a panel, where className is the command type Revit loads from
        /// path and imageFile is the resource name handed to LoadImage.
        /// </summary>
        private void CriarBotao(RibbonPanel panel, string name, string text, string path, string className, string imageFile, string tip)
        {
            var data = new PushButtonData(name, text, path, className)
            {
                LargeImage = LoadImage(imageFile),
                ToolTip = tip,
            };
            // The availability class is set only when AddItem yields a PushButton; every button
            // from this helper gets the same class name, which Revit asks whether the button is
            // enabled.
            if (panel.AddItem(data) is PushButton btn)
                btn.AvailabilityClassName = StringCipher.DecryptString(Module.hn.edh, Module.dh.dux, Module.dg.duv);
        }

        /// <summary>
        /// Creates a pulldown with one push button per tuple; each entry gets an availability class
        /// name drawn from a different Module field than the one CriarBotao uses.
        /// </summary>
        private void CriarMenu(RibbonPanel panel, string name, string text, string appPath, string imageFile, params (string n, string t, string cls, string img, string tip)[] items)
        {
            var menuData = new PulldownButtonData(name, text) { LargeImage = LoadImage(imageFile) };
            // When AddItem does not return a PulldownButton the method stops before creating any
            // entry.
            if (panel.AddItem(menuData) is not PulldownButton menu) return;

            // Deconstruction follows field order n, t, cls, img, tip; swapping values at a call
            // site would compile and put, for example, an image name where a class name belongs.
            foreach (var (n, t, cls, img, tip) in items)
            {
                var btnData = new PushButtonData(n, t, appPath, cls) { LargeImage = LoadImage(img), ToolTip = tip };
                var item = menu.AddPushButton(btnData);
                // The null check covers AddPushButton returning no item; such an entry is left
                // without an availability class.
                if (item != null) item.AvailabilityClassName = StringCipher.DecryptString(Module.ho.edj, Module.dh.dux, Module.dg.duv);
            }
        }

        /// <summary>
        /// Returns a frozen bitmap or null; callers assign the result directly, so a missing
        /// resource leaves that button without an icon instead of stopping startup.
        /// </summary>
        private BitmapImage? LoadImage(string fileName)
        {
            try
            {
                string assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                // The URI is built from a prefix, the assembly's simple name, a separator and the
                // file name, so it depends on the assembly name and not on the install folder.
                var uri = new Uri(StringCipher.DecryptString(Module.hp.edl, Module.dh.dux, Module.dg.duv) + assemblyName + StringCipher.DecryptString(Module.hq.edn, Module.dh.dux, Module.dg.duv) + fileName, UriKind.Absolute);
                var img = new BitmapImage();
                // OnLoad reads the whole image during EndInit, so nothing stays open afterwards
                // and a bad resource throws inside this try.
                img.BeginInit(); img.UriSource = uri; img.CacheOption = BitmapCacheOption.OnLoad;
                // For file names containing the given marker the image is decoded 32 pixels wide;
                // the height follows the aspect ratio because DecodePixelHeight is left unset.
                if (fileName.Contains(StringCipher.DecryptString(Module.hr.edp, Module.dh.dux, Module.dg.duv))) img.DecodePixelWidth = 32;
                // Freeze makes the bitmap read-only and usable from any thread.
                img.EndInit(); img.Freeze(); return img;
            }
            catch (Exception ex) { Utils.Logger.Warn(StringCipher.DecryptString(Module.hs.edr, Module.dh.dux, Module.dg.duv) + fileName + StringCipher.DecryptString(Module.ht.edt, Module.dh.dux, Module.dg.duv) + ex.Message); return null; }
        }
    }
}
