/*
 * Modal picker that lists the FamilyInstance items passed in, preselects the first one, and
 * returns the choice in QuadroSelecionado when DialogResult is true. An optional caller-supplied
 * callback runs from the configuration button; when no callback is given, the button is hidden.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElviRel.Security;
using ElviRel.Utils;

namespace ElviRel.Comandos.Eletrica.UI
{
    public partial class PanelPickerWindow : Window
    {
        public FamilyInstance QuadroSelecionado { get; private set; }
        private Action _abrirConfigAction;

        public PanelPickerWindow(List<FamilyInstance> quadros, Action abrirConfigAction = null)
        {
            InitializeComponent();
            _abrirConfigAction = abrirConfigAction;
            
            lstQuadros.ItemsSource = quadros;
            // An empty list leaves nothing selected, so OK then shows the warning instead of
            // closing.
            if (quadros.Count > 0)
            {
                lstQuadros.SelectedIndex = 0;
            }

            if (_abrirConfigAction == null)
            {
                ConfigButton.Visibility = Visibility.Collapsed;
            }
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // With no selection, a message is shown and the dialog stays open with
            // QuadroSelecionado unchanged.
            var quadro = lstQuadros.SelectedItem as FamilyInstance;
            if (quadro != null)
            {
                QuadroSelecionado = quadro;
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                MessageBox.Show(CriptografiaHelper.Descriptografar("8zZd+fcHN6oBmIxWqmI+Zx3E21ALbYNrjS1iUiC3f9SyiaGK7ozVh0LjQA0GapkfMKpf4u6cWxgIPVMXDulPHA=="));
            }
        }

        private void btnConfigurar_Click(object sender, RoutedEventArgs e)
        {
            // The callback runs while this window stays open, and the list is not reloaded
            // afterwards.
            _abrirConfigAction?.Invoke();
        }
    }
}
