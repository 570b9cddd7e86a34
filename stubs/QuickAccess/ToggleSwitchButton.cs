/*
 * Stand-in for the Quick Access on/off switch, which is not shipped here: a button that shows "On"
 * or "Off". A click flips IsChecked and raises ToggleSwitchButtonChange; setting IsChecked from
 * code raises nothing, so a plug-in can show a state without acting on it.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuickAccess
{
    public class ToggleSwitchButton : Button
    {
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(
            "IsChecked", typeof(bool), typeof(ToggleSwitchButton),
            new PropertyMetadata(false, (d, e) => ((ToggleSwitchButton)d).Content = (bool)e.NewValue ? "On" : "Off"));

        public static readonly RoutedEvent ToggleSwitchButtonChangeEvent = EventManager.RegisterRoutedEvent(
            "ToggleSwitchButtonChange", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ToggleSwitchButton));

        public ToggleSwitchButton()
        {
            Content = "Off";
        }

        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public event RoutedEventHandler ToggleSwitchButtonChange
        {
            add { AddHandler(ToggleSwitchButtonChangeEvent, value); }
            remove { RemoveHandler(ToggleSwitchButtonChangeEvent, value); }
        }

        protected override void OnClick()
        {
            IsChecked = !IsChecked;
            RaiseEvent(new RoutedEventArgs(ToggleSwitchButtonChangeEvent, this));
            base.OnClick();
        }
    }
}
