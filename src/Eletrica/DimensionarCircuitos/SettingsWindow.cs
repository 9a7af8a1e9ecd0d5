/*
 * A WPF dialog, built in code, for editing the static SizingSettings values. The constructor loads
 * the current settings into a text box, a temperature combo, a second text box, two radio pairs
 * and three check boxes. These are laid out in three grouped sections inside a scroll viewer.
 * Nothing is written back until the apply button's handler copies every control's value into
 * SizingSettings, sets DialogResult and closes the window. Closing the window any other way leaves
 * the settings as they were. The Create helpers give groups, labels, text boxes and check boxes a
 * shared look.
 */
#nullable disable
#pragma warning disable

using System.Windows.Controls.Primitives;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace ElviRel.Comandos.Eletrica.DimensionarCircuitos
{
internal class SettingsWindow : Window
{
	/// <summary>
	/// The accent colour is used for the title, the bold section labels and the apply button.
	/// </summary>
	private readonly Brush accentBrush = new SolidColorBrush(Color.FromRgb(74, 20, 140));

	private readonly Brush backgroundBrush = new SolidColorBrush(Color.FromRgb(250, 250, 250));

	private readonly Brush borderBrush = new SolidColorBrush(Color.FromRgb(220, 220, 220));

	/// <summary>
	/// The input controls are kept in fields because OnApplyClick reads them back after the
	/// constructor has finished.
	/// </summary>
	private TextBox sectionParameterBox;

	private TextBox lengthFactorBox;

	private ComboBox temperatureCombo;

	private RadioButton separateGroundRadio;

	private RadioButton groupGroundRadio;

	private CheckBox fixtureGroundCheck;

	private CheckBox switchNeutralCheck;

	private CheckBox switchGroundCheck;

	private RadioButton fixedReturnRadio;

	private RadioButton sizedReturnRadio;

	public SettingsWindow()
	{
		base.Title = StringCipher.DecryptString(Module.ConstantBlock44.Bytes, Module.dh.dux, Module.dg.duv);
		base.Width = 480.0;
		base.Height = 680.0;
		base.WindowStartupLocation = WindowStartupLocation.CenterScreen;
		base.ResizeMode = ResizeMode.NoResize;
		base.Background = backgroundBrush;
		// SizeToContent.Height lets the content decide the window's height, so the Height of 680
		// set above applies only until layout measures the content. Together with NoResize, the
		// user cannot change the size.
		base.SizeToContent = SizeToContent.Height;
		// The vertical scroll bar appears only when the content is taller than the visible area.
		ScrollViewer scrollViewer = new ScrollViewer
		{
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto
		};
		StackPanel mainPanel = new StackPanel
		{
			Margin = new Thickness(15.0)
		};
		scrollViewer.Content = mainPanel;
		mainPanel.Children.Add(new TextBlock
		{
			Text = StringCipher.DecryptString(Module.ConstantBlock45.Bytes, Module.dh.dux, Module.dg.duv),
			FontSize = 18.0,
			FontWeight = FontWeights.Bold,
			Foreground = accentBrush,
			HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(0.0, 0.0, 0.0, 15.0)
		});
		GroupBox sizingGroup = CreateGroup(StringCipher.DecryptString(Module.ConstantBlock46.Bytes, Module.dh.dux, Module.dg.duv));
		StackPanel sizingPanel = new StackPanel
		{
			Margin = new Thickness(10.0)
		};
		sizingPanel.Children.Add(CreateLabel(StringCipher.DecryptString(Module.ConstantBlock47.Bytes, Module.dh.dux, Module.dg.duv)));
		sectionParameterBox = CreateTextBox(SizingSettings.ParametroSecao, StringCipher.DecryptString(Module.ConstantBlock48.Bytes, Module.dh.dux, Module.dg.duv));
		sizingPanel.Children.Add(sectionParameterBox);
		sizingPanel.Children.Add(CreateLabel(StringCipher.DecryptString(Module.ConstantBlock49.Bytes, Module.dh.dux, Module.dg.duv)));
		temperatureCombo = new ComboBox
		{
			Height = 28.0,
			Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
		};
		// The ambient temperatures offered run from 20 to 60 in steps of 5.
		int[] temperatures = new int[]
		{
			20,
			25,
			30,
			35,
			40,
			45,
			50,
			55,
			60
		};
		foreach (int item in temperatures)
		{
			temperatureCombo.Items.Add(item);
		}
		// The items are boxed ints, so a setting of 30 matches the item 30 by value. A setting
		// outside the list, such as 32, selects nothing, and OnApplyClick then keeps the old
		// temperature.
		temperatureCombo.SelectedItem = SizingSettings.TemperaturaAmbiente;
		sizingPanel.Children.Add(temperatureCombo);
		sizingPanel.Children.Add(CreateLabel(StringCipher.DecryptString(Module.ConstantBlock50.Bytes, Module.dh.dux, Module.dg.duv)));
		// The length factor is shown using a fixed format string. OnApplyClick later parses it
		// back with the invariant culture.
		lengthFactorBox = CreateTextBox(SizingSettings.FatorComprimento.ToString(StringCipher.DecryptString(Module.ConstantBlock51.Bytes, Module.dh.dux, Module.dg.duv)), StringCipher.DecryptString(Module.ConstantBlock52.Bytes, Module.dh.dux, Module.dg.duv));
		sizingPanel.Children.Add(lengthFactorBox);
		sizingGroup.Content	= sizingPanel;
		mainPanel.Children.Add(sizingGroup);
		GroupBox conductorGroup = CreateGroup(StringCipher.DecryptString(Module.ConstantBlock53.Bytes, Module.dh.dux, Module.dg.duv));
		StackPanel conductorPanel = new StackPanel
		{
			Margin = new Thickness(10.0)
		};
		conductorPanel.Children.Add(CreateLabel(StringCipher.DecryptString(Module.ConstantBlock54.Bytes, Module.dh.dux, Module.dg.duv), true));
		// This radio starts checked when AgruparTerra is false and its partner starts checked when
		// it is true, so exactly one of the pair is checked when the window opens.
		this.separateGroundRadio = new RadioButton
		{
			Content = StringCipher.DecryptString(Module.ConstantBlock55.Bytes, Module.dh.dux, Module.dg.duv),
			GroupName = StringCipher.DecryptString(Module.ConstantBlock56.Bytes, Module.dh.dux, Module.dg.duv),
			IsChecked = !SizingSettings.AgruparTerra,
			Margin = new Thickness(0.0, 3.0, 0.0, 3.0)
		};
		this.groupGroundRadio = new RadioButton
		{
			Content = StringCipher.DecryptString(Module.ConstantBlock57.Bytes, Module.dh.dux, Module.dg.duv),
			GroupName = StringCipher.DecryptString(Module.ConstantBlock58.Bytes, Module.dh.dux, Module.dg.duv),
			IsChecked = SizingSettings.AgruparTerra,
			Margin = new Thickness(0.0, 3.0, 0.0, 10.0)
		};
		conductorPanel.Children.Add(separateGroundRadio);
		conductorPanel.Children.Add(groupGroundRadio);
		conductorPanel.Children.Add(new Separator
		{
			Margin = new Thickness(0.0, 5.0, 0.0, 5.0)
		});
		conductorPanel.Children.Add(CreateLabel(StringCipher.DecryptString(Module.ConstantBlock59.Bytes, Module.dh.dux, Module.dg.duv), true));
		conductorPanel.Children.Add(CreateLabel(StringCipher.DecryptString(Module.afo.fyu, Module.dh.dux, Module.dg.duv)));
		// Each check box starts from its current SizingSettings flag and carries a tooltip text.
		this.fixtureGroundCheck = CreateCheckBox(StringCipher.DecryptString(Module.afp.fyw, Module.dh.dux, Module.dg.duv), SizingSettings.LuminariaRecebeTerra, StringCipher.DecryptString(Module.afq.fyy, Module.dh.dux, Module.dg.duv));
		conductorPanel.Children.Add(fixtureGroundCheck);
		conductorPanel.Children.Add(CreateLabel(StringCipher.DecryptString(Module.afr.fza, Module.dh.dux, Module.dg.duv)));
		this.switchNeutralCheck = CreateCheckBox(StringCipher.DecryptString(Module.afs.fzc, Module.dh.dux, Module.dg.duv), SizingSettings.InterruptorRecebeNeutro, StringCipher.DecryptString(Module.aft.fze, Module.dh.dux, Module.dg.duv));
		this.switchGroundCheck = CreateCheckBox(StringCipher.DecryptString(Module.afu.fzg, Module.dh.dux, Module.dg.duv), SizingSettings.InterruptorRecebeTerra, StringCipher.DecryptString(Module.afv.fzi, Module.dh.dux, Module.dg.duv));
		conductorPanel.Children.Add(switchNeutralCheck);
		conductorPanel.Children.Add(switchGroundCheck);
		conductorGroup.Content = conductorPanel;
		mainPanel.Children.Add(conductorGroup);
		GroupBox returnGroup = CreateGroup(StringCipher.DecryptString(Module.afw.fzk, Module.dh.dux, Module.dg.duv));
		StackPanel returnPanel = new StackPanel
		{
			Margin = new Thickness(10.0)
		};
		returnPanel.Children.Add(CreateLabel(StringCipher.DecryptString(Module.afx.fzm, Module.dh.dux, Module.dg.duv), true));
		// These two radios start from opposite values of SecaoRetornoFixa15, and only the fixed
		// one is read back on apply.
		fixedReturnRadio = new RadioButton
		{
			Content = StringCipher.DecryptString(Module.afy.fzo, Module.dh.dux, Module.dg.duv),
			GroupName = StringCipher.DecryptString(Module.afz.fzq, Module.dh.dux, Module.dg.duv),
			IsChecked = SizingSettings.SecaoRetornoFixa15,
			Margin = new Thickness(0.0, 3.0, 0.0, 3.0)
		};
		this.sizedReturnRadio = new RadioButton
		{
			Content = StringCipher.DecryptString(Module.aga.fzs, Module.dh.dux, Module.dg.duv),
			GroupName = StringCipher.DecryptString(Module.agb.fzu, Module.dh.dux, Module.dg.duv),
			IsChecked = !SizingSettings.SecaoRetornoFixa15,
			Margin = new Thickness(0.0, 3.0, 0.0, 3.0)
		};
		returnPanel.Children.Add(fixedReturnRadio);
		returnPanel.Children.Add(sizedReturnRadio);
		returnGroup.Content = returnPanel;
		mainPanel.Children.Add(returnGroup);
		Button applyButton = new Button
		{
			Content = StringCipher.DecryptString(Module.agc.fzw, Module.dh.dux, Module.dg.duv),
			Height = 45.0,
			Margin = new Thickness(0.0, 10.0, 0.0, 0.0),
			Background = accentBrush,
			Foreground = Brushes.White,
			FontWeight = FontWeights.Bold,
			Effect = new DropShadowEffect
			{
				Color = Colors.Black,
				Direction = 270.0,
				ShadowDepth = 2.0,
				Opacity = 0.3
			}
		};
		// This handler is the only place in the window that writes anything back to
		// SizingSettings.
		applyButton.Click += OnApplyClick;
		mainPanel.Children.Add(applyButton);
		base.Content = scrollViewer;
	}

	/// <summary>
	/// Every section shares the same bottom margin, border colour, white background and semi-bold
	/// header.
	/// </summary>
	private GroupBox CreateGroup(string header)
	{
		return new GroupBox
		{
			Header = header,
			Margin = new Thickness(0.0, 0.0, 0.0, 15.0),
			BorderBrush = borderBrush,
			Background = Brushes.White,
			FontWeight = FontWeights.SemiBold
		};
	}

	/// <summary>
	/// Bold labels act as section headings in the accent colour. Plain labels are normal weight in
	/// dark slate grey.
	/// </summary>
	private TextBlock CreateLabel(string text, bool bold = false)
	{
		return new TextBlock
		{
			Text = text,
			FontWeight = (bold ? FontWeights.Bold : FontWeights.Normal),
			Foreground = (bold ? accentBrush : Brushes.DarkSlateGray),
			Margin = new Thickness(0.0, 2.0, 0.0, 2.0)
		};
	}

	/// <summary>
	/// Gives every text box the same height, bottom spacing and vertical centring, with its hint
	/// shown as a tooltip.
	/// </summary>
	private TextBox CreateTextBox(string text, string toolTip)
	{
		return new TextBox
		{
			Text = text,
			Height = 26.0,
			Margin = new Thickness(0.0, 0.0, 0.0, 8.0),
			ToolTip = toolTip,
			VerticalContentAlignment = VerticalAlignment.Center
		};
	}

	private CheckBox CreateCheckBox(string content, bool isChecked, string toolTip)
	{
		return new CheckBox
		{
			Content = content,
			IsChecked = isChecked,
			Margin = new Thickness(5.0, 2.0, 0.0, 2.0),
			ToolTip = toolTip
		};
	}

	/// <summary>
	/// Copies each control into SizingSettings in turn. Unparsable or missing input keeps the
	/// previous value instead of raising an error.
	/// </summary>
	private void OnApplyClick(object sender, RoutedEventArgs e)
	{
		// The parameter name is stored exactly as typed, empty text included, with no check.
		SizingSettings.ParametroSecao = sectionParameterBox.Text;
		double fatorComprimento;
		// A separator is swapped before parsing with the invariant culture so the factor can be typed
		// either way, for example "1,2" as well as "1.2".
		if (double.TryParse(lengthFactorBox.Text.Replace(StringCipher.DecryptString(Module.agd.fzy, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.age.gaa, Module.dh.dux, Module.dg.duv)), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out fatorComprimento))
		{
			// When parsing fails, this assignment is skipped and the previous factor stays in
			// effect without any message.
			SizingSettings.FatorComprimento = fatorComprimento;
		}
		if (temperatureCombo.SelectedItem != null)
		{
			// The cast holds because every item added to the combo is a boxed int.
			SizingSettings.TemperaturaAmbiente = (int)temperatureCombo.SelectedItem;
		}
		// GetValueOrDefault turns a null check state into false. Only the grouped radio is read,
		// so "separate" simply means not grouped.
		SizingSettings.AgruparTerra = groupGroundRadio.IsChecked.GetValueOrDefault();
		SizingSettings.LuminariaRecebeTerra = fixtureGroundCheck.IsChecked.GetValueOrDefault();
		SizingSettings.InterruptorRecebeNeutro = switchNeutralCheck.IsChecked.GetValueOrDefault();
		SizingSettings.InterruptorRecebeTerra = switchGroundCheck.IsChecked.GetValueOrDefault();
		// This flag is set to true on every apply, because the window has no control for it.
		SizingSettings.LuminariaRecebeNeutro = true;
		SizingSettings.SecaoRetornoFixa15 = fixedReturnRadio.IsChecked.GetValueOrDefault();
		// A caller that opened the window with ShowDialog receives true only along this path.
		base.DialogResult = true;
		base.Close();
	}
}
}
