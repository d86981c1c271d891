using System;
using OpTracker2.ViewModel;
using Xamarin.Forms.Xaml;

namespace OpTracker2.Controls;

/// <summary>
/// Map panel for snoozing alarms and adjusting alarm settings.
/// </summary>
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class MapAlarmView
{

    public MapAlarmView()
    {
        InitializeComponent();
    }

    private void OnSnoozeTapped(object sender, EventArgs args)
    {
        MapViewModel viewModel = BindingContext as MapViewModel;
        // A positive counter shows the button as Resume, so tapping clears it; zero or less starts
        // five minutes.
        if (viewModel.AlarmSnoozeCounter > 0) { 
            viewModel.AlarmSnoozeCounter = 0; 
        }
        else
        {
            viewModel.AlarmSnoozeCounter += 5;
        }
    }

    private void OnAddFiveTapped(object sender, EventArgs args)
    {
        MapViewModel viewModel = BindingContext as MapViewModel;
        // A pause that is already indefinite stays so rather than wrapping past Int32.MaxValue.
        viewModel.AlarmSnoozeCounter = (int)Math.Min((long)viewModel.AlarmSnoozeCounter + 5, Int32.MaxValue);
    }

    private void OnIndefinitelyTapped(object sender, EventArgs args)
    {
        MapViewModel viewModel = BindingContext as MapViewModel;
        // Above 10000, the status label shows the paused-indefinitely text rather than minutes.
        viewModel.AlarmSnoozeCounter = Int32.MaxValue;
    }
}
