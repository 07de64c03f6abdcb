/*
 * A rating control holding a Value from 0 to 3, shown by three template toggle buttons and reset
 * by a zero button. OnApplyTemplate finds the parts and wires each toggle's Checked and Unchecked
 * events to ChangeValue with its star count, and the zero button's Click to 0. Each Value change
 * is clamped in OnValueChanged, and Invalidate then rewrites all three IsChecked states to match.
 * The shared bypassInvalidation flag stops those IsChecked writes, which raise Checked and
 * Unchecked again, from feeding back into ChangeValue.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TORBETOR.Controls
{
    /// <summary>
    /// The template must supply all four parts, since OnApplyTemplate subscribes to each without a
    /// null check.
    /// </summary>
    [TemplatePart(Name = PART_ToggleButton1, Type = typeof(ToggleButton))]
    [TemplatePart(Name = PART_ToggleButton2, Type = typeof(ToggleButton))]
    [TemplatePart(Name = PART_ToggleButton3, Type = typeof(ToggleButton))]
    [TemplatePart(Name = PART_ZeroButton, Type = typeof(Button))]
    public class Rating : Control
    {
        private const string PART_ToggleButton1 = "PART_ToggleButton1";
        private const string PART_ToggleButton2 = "PART_ToggleButton2";
        private const string PART_ToggleButton3 = "PART_ToggleButton3";
        private const string PART_ZeroButton = "PART_ZeroButton";

        public static readonly DependencyProperty StarToggleButtonStyleProperty
            = DependencyProperty.Register("StarToggleButtonStyle", typeof(Style), typeof(Rating), new UIPropertyMetadata(null));
        public static readonly DependencyProperty ZeroButtonStyleProperty
            = DependencyProperty.Register("ZeroButtonStyle", typeof(Style), typeof(Rating), new UIPropertyMetadata(null));
        public static readonly DependencyProperty IsReadOnlyProperty
            = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(Rating), new UIPropertyMetadata(false));
        public static readonly DependencyProperty ValueProperty
            = DependencyProperty.Register("Value", typeof(int), typeof(Rating), new UIPropertyMetadata(0, OnValueChanged));

        public Style StarToggleButtonStyle
        {
            get { return (Style)GetValue(StarToggleButtonStyleProperty); }
            set { SetValue(StarToggleButtonStyleProperty, value); }
        }

        public Style ZeroButtonStyle
        {
            get { return (Style)GetValue(ZeroButtonStyleProperty); }
            set { SetValue(ZeroButtonStyleProperty, value); }
        }

        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }

        public int Value
        {
            get { return (int)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        private ToggleButton toggleButton1;
        private ToggleButton toggleButton2;
        private ToggleButton toggleButton3;
        private Button zeroButton;

        /// <summary>
        /// Out-of-range values are clamped by writing Value again. Setting 5 writes 3, which
        /// re-enters this callback and redraws; the outer call then sees 3, passes both checks and
        /// redraws once more.
        /// </summary>
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = d as Rating;
            if (c == null)
            {
                return;
            }

            if (c.Value < 0)
            {
                c.Value = 0;
            }

            if (c.Value > 3)
            {
                c.Value = 3;
            }

            c.Invalidate();
        }

        static Rating()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Rating), new FrameworkPropertyMetadata(typeof(Rating)));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            toggleButton1 = GetTemplateChild(PART_ToggleButton1) as ToggleButton;
            toggleButton2 = GetTemplateChild(PART_ToggleButton2) as ToggleButton;
            toggleButton3 = GetTemplateChild(PART_ToggleButton3) as ToggleButton;
            zeroButton = GetTemplateChild(PART_ZeroButton) as Button;

            // Both events map to the same count, so any click on star n sets Value to n. With
            // Value 3, clicking star 2 unchecks it and gives 2; with Value 1, clicking star 2
            // checks it and also gives 2.
            toggleButton1.Checked += (o, e) => ChangeValue(1);
            toggleButton1.Unchecked += (o, e) => ChangeValue(1);
            toggleButton2.Checked += (o, e) => ChangeValue(2);
            toggleButton2.Unchecked += (o, e) => ChangeValue(2);
            toggleButton3.Checked += (o, e) => ChangeValue(3);
            toggleButton3.Unchecked += (o, e) => ChangeValue(3);
            zeroButton.Click += (o, e) => ChangeValue(0);

            Invalidate();
        }

        /// <summary>
        /// Set only while Invalidate writes IsChecked, so events raised by those writes are
        /// ignored.
        /// </summary>
        private bool bypassInvalidation;

        private void ChangeValue(int value)
        {
            // Without this return, redrawing from 3 to 1 would uncheck star 2, raise Unchecked,
            // and call ChangeValue(2), overwriting the new Value midway through the redraw.
            if (bypassInvalidation)
            {
                return;
            }

            Value = value;
            // Clicking the highest lit star leaves Value unchanged, which raises no callback, so the
            // redraw that lights it again is done here.
            Invalidate();
        }

        private void Invalidate()
        {
            // Value can change before the template is applied; the buttons are still null then,
            // and OnApplyTemplate redraws once they exist.
            if (bypassInvalidation ||
                toggleButton1 == null ||
                toggleButton2 == null ||
                toggleButton3 == null)
            {
                return;
            }

            bypassInvalidation = true;
            // Each case sets all three buttons, so stars 1 to Value are lit and the rest are
            // cleared, whatever their previous state.
            switch (Value)
            {
                case 0:
                    toggleButton1.IsChecked = false;
                    toggleButton2.IsChecked = false;
                    toggleButton3.IsChecked = false;
                    break;
                case 1:
                    toggleButton1.IsChecked = true;
                    toggleButton2.IsChecked = false;
                    toggleButton3.IsChecked = false;
                    break;
                case 2:
                    toggleButton1.IsChecked = true;
                    toggleButton2.IsChecked = true;
                    toggleButton3.IsChecked = false;
                    break;
                case 3:
                    toggleButton1.IsChecked = true;
                    toggleButton2.IsChecked = true;
                    toggleButton3.IsChecked = true;
                    break;
            }

            bypassInvalidation = false;
        }
    }
}
