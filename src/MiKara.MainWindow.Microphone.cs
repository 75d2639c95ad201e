/*
 * Keeps the microphone service aligned with the device list, the monitor switch and the effect
 * controls, and mirrors every choice into _project.Microphone so it is saved with the preferences.
 * The input device cannot change while a take is being recorded. While the mic is merely running,
 * choosing another device reopens the input on it. ApplyMicEffects is the one place that turns
 * control values into clamped gain and effect parameters for both the service and the project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiKara.Models;
using MiKara.Services.Audio;
using System.Windows;
using System.Windows.Controls;

namespace MiKara;

public partial class MainWindow
{
    /// <summary>
    /// Lists input devices as "name (n ch)" and selects the saved device number, or the first
    /// device when that one is gone, writing the choice back to the project. It runs in the
    /// constructor before Loaded, so the SelectionChanged handler ignores it.
    /// </summary>
    private void LoadMicrophoneDevices()
    {
        var devices = MicrophoneService.GetInputDevices()
            .Select(d => new MicDeviceItem(d.DeviceNumber, $"{d.ProductName} ({d.Channels} ch)", d.Channels))
            .ToList();
        MicDeviceCombo.ItemsSource = devices;

        if (devices.Count > 0)
        {
            var savedIndex = devices.FindIndex(d => d.DeviceNumber == _project.Microphone.DeviceNumber);
            MicDeviceCombo.SelectedIndex = savedIndex >= 0 ? savedIndex : 0;
            if (MicDeviceCombo.SelectedItem is MicDeviceItem item)
                _project.Microphone.DeviceNumber = item.DeviceNumber;
        }

        AppendLog(devices.Count > 0 ? $"{devices.Count} Mikrofoneingang/-eingänge gefunden." : "Kein WaveIn-Mikrofoneingang gefunden.");
    }

    private void MicDeviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guards against programmatic selection during ApplyProjectToUi, the revert below, and
        // events raised before Loaded.
        if (_applyingMicSettings || _switchingMicDevice || !IsLoaded)
            return;

        if (MicDeviceCombo.SelectedItem is not MicDeviceItem selectedDevice)
            return;

        // NAudio's WaveInEvent is opened for one specific device.
        // Changing the selection while a microphone is running therefore
        // requires closing the old input and opening the newly selected one.
        if (_microphone.IsRecording)
        {
            // The combo is set back to the device in use; _switchingMicDevice stops that reset
            // from re-entering this handler.
            AppendLog("Eingang kann während einer laufenden Aufnahme nicht gewechselt werden.");
            _switchingMicDevice = true;
            try
            {
                var activeDevice = (MicDeviceCombo.ItemsSource as IEnumerable<MicDeviceItem>)?
                    .FirstOrDefault(d => d.DeviceNumber == _microphone.ActiveDeviceNumber);
                if (activeDevice is not null)
                    MicDeviceCombo.SelectedItem = activeDevice;
            }
            finally
            {
                _switchingMicDevice = false;
            }
            return;
        }

        _project.Microphone.DeviceNumber = selectedDevice.DeviceNumber;

        // Only a running mic on another device is reopened; a stopped mic just remembers the new
        // number.
        if (_microphone.IsRunning && _microphone.ActiveDeviceNumber != selectedDevice.DeviceNumber)
        {
            try
            {
                EnsureSelectedMicrophoneActive(startIfStopped: true);
                AppendLog($"Mikrofoneingang gewechselt: {selectedDevice.DisplayName}");
            }
            catch (Exception ex)
            {
                ShowError("Mikrofoneingang konnte nicht gewechselt werden", ex);
            }
        }

        PersistApplicationSettings();
    }

    /// <summary>
    /// Starts the mic on the selected device, or restarts it when it is running on another one,
    /// then re-applies gain and effects to the new input. With startIfStopped false, a stopped mic
    /// stays stopped. Throws when no device is selected.
    /// </summary>
    private void EnsureSelectedMicrophoneActive(bool startIfStopped)
    {
        if (MicDeviceCombo.SelectedItem is not MicDeviceItem selectedDevice)
            throw new InvalidOperationException("Bitte einen Mikrofoneingang auswählen.");

        _project.Microphone.DeviceNumber = selectedDevice.DeviceNumber;

        if (!_microphone.IsRunning && !startIfStopped)
            return;

        if (!_microphone.IsRunning || _microphone.ActiveDeviceNumber != selectedDevice.DeviceNumber)
        {
            _microphone.Start(selectedDevice.DeviceNumber, MonitorCheck.IsChecked == true);
            ApplyMicEffects();
            MicStartButton.Content = LocalizationService.Get("Main.MicStop");
        }
    }

    private void MicStart_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_microphone.IsRunning)
            {
                // Stopping the mic also resets the record button label.
                _microphone.Stop();
                MicStartButton.Content = LocalizationService.Get("Main.MicStart");
                RecordButton.Content = LocalizationService.Get("Main.Record");
            }
            else
            {
                if (MicDeviceCombo.SelectedItem is not MicDeviceItem selectedDevice)
                    throw new InvalidOperationException("Bitte einen Mikrofoneingang auswählen.");

                EnsureSelectedMicrophoneActive(startIfStopped: true);
                PersistApplicationSettings();
                AppendLog("Mikrofon aktiv: " + selectedDevice.DisplayName + ". Hall/Chorus/Echo wirken nur nach Aktivierung; Aufnahme bleibt trocken.");
            }
        }
        catch (Exception ex)
        {
            ShowError("Mikrofon konnte nicht gestartet werden", ex);
        }
    }

    /// <summary>
    /// The monitor flag is applied live only while the mic runs, but it is always stored in the
    /// project.
    /// </summary>
    private void MonitorChanged(object sender, RoutedEventArgs e)
    {
        if (_applyingMicSettings)
            return;

        if (_microphone.IsRunning)
            _microphone.SetMonitoring(MonitorCheck.IsChecked == true);
        _project.Microphone.Monitoring = MonitorCheck.IsChecked == true;
    }

    /// <summary>
    /// Checkbox toggles apply at once and log the full effect state.
    /// </summary>
    private void MicEffectToggle_Click(object sender, RoutedEventArgs e)
    {
        if (_applyingMicSettings || !IsLoaded)
            return;

        ApplyMicEffects();
        AppendLog($"Mic-FX: Hall {(ReverbCheck.IsChecked == true ? "AN" : "AUS")} {ReverbSlider.Value:0}% · " +
                  $"Chorus {(ChorusCheck.IsChecked == true ? "AN" : "AUS")} {ChorusSlider.Value:0}% · " +
                  $"Echo {(EchoCheck.IsChecked == true ? "AN" : "AUS")} {EchoMixSlider.Value:0}% / {EchoDelaySlider.Value:0} ms");
    }

    private void MicEffectChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_applyingMicSettings || !IsLoaded)
            return;

        ApplyMicEffects();
    }

    private void ApplyMicEffects()
    {
        if (MicGainSlider is null)
            return;

        var reverbEnabled = ReverbCheck.IsChecked == true;
        var chorusEnabled = ChorusCheck.IsChecked == true;
        var echoEnabled = EchoCheck.IsChecked == true;
        var reverbMix = Math.Clamp(ReverbSlider.Value / 100.0, 0.0, 1.0);
        var chorusMix = Math.Clamp(ChorusSlider.Value / 100.0, 0.0, 1.0);
        var echoMix = Math.Clamp(EchoMixSlider.Value / 100.0, 0.0, 1.0);
        // Echo delay is clamped to 60–900 ms and feedback to at most 70 %; the mixes map slider
        // percent to 0–1.
        var echoDelay = Math.Clamp(EchoDelaySlider.Value, 60.0, 900.0);
        var echoFeedback = Math.Clamp(EchoFeedbackSlider.Value / 100.0, 0.0, 0.70);

        // Controls stay visible/enabled even while disabled, so the user can first shape
        // the wet signal and then activate the effect chain without reopening the panel.
        ReverbSlider.IsEnabled = true;
        ChorusSlider.IsEnabled = true;
        EchoMixSlider.IsEnabled = true;
        EchoDelaySlider.IsEnabled = true;
        EchoFeedbackSlider.IsEnabled = true;

        ReverbValueText.Text = $"{ReverbSlider.Value:0} %";
        ChorusValueText.Text = $"{ChorusSlider.Value:0} %";
        EchoMixValueText.Text = $"{EchoMixSlider.Value:0} %";
        EchoDelayValueText.Text = $"{EchoDelaySlider.Value:0} ms";
        EchoFeedbackValueText.Text = $"{EchoFeedbackSlider.Value:0} %";

        // Gain from 0 to 4 is shown as a factor and in dB, e.g. 2.0 shows as ×2.00 (+6.0 dB); 0
        // shows as off.
        var gain = Math.Clamp(MicGainSlider.Value, 0.0, 4.0);
        var gainDb = gain <= 0.00001 ? double.NegativeInfinity : 20.0 * Math.Log10(gain);
        MicGainValueText.Text = double.IsNegativeInfinity(gainDb) ? "Aus" : $"×{gain:0.00}  ({gainDb:+0.0;-0.0;0.0} dB)";

        _microphone.InputGain = (float)gain;
        _microphone.ConfigureEffects(
            reverbEnabled, (float)reverbMix,
            chorusEnabled, (float)chorusMix,
            echoEnabled, (float)echoMix,
            (float)echoDelay,
            (float)echoFeedback);

        // The same clamped values go to the project, so recordings and saved preferences match
        // what is heard.
        _project.Microphone.InputGain = gain;
        _project.Microphone.ReverbEnabled = reverbEnabled;
        _project.Microphone.ReverbMix = reverbMix;
        _project.Microphone.ChorusEnabled = chorusEnabled;
        _project.Microphone.ChorusMix = chorusMix;
        _project.Microphone.EchoEnabled = echoEnabled;
        _project.Microphone.EchoMix = echoMix;
        _project.Microphone.EchoDelayMs = echoDelay;
        _project.Microphone.EchoFeedback = echoFeedback;
    }
}
