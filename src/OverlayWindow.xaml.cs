/*
 * Shows a small always-on-top overlay that reads hardware metrics from HardwareMonitorService.Lire
 * once per second and writes them into the CPU, RAM and GPU text blocks. It places itself near the
 * top-right of the work area when loaded, can be dragged by its header, and stops its timer once
 * closed.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using JalvaLix.Services;

namespace JalvaLix;

/// <summary>
/// Widget transparent en haut à droite, toujours au-dessus des autres fenêtres.
/// </summary>
public partial class OverlayWindow : Window
{
    private readonly DispatcherTimer _minuteur;

    public OverlayWindow()
    {
        InitializeComponent();

        // Position en haut à droite, comme un overlay.
        var zone = SystemParameters.WorkArea;
        // Once the window has loaded, this puts it 16 units in from the right and top edges of the
        // work area captured above.
        Loaded += (_, _) =>
        {
            Left = zone.Right - Width - 16;
            Top = zone.Top + 16;
        };

        _minuteur = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0) };
        _minuteur.Tick += (_, _) => Rafraichir();
        _minuteur.Start();
        // This fills the texts right away instead of leaving them empty until the first tick one
        // second later.
        Rafraichir();

        Closed += (_, _) => _minuteur.Stop();
    }

    private void Rafraichir()
    {
        var m = HardwareMonitorService.Lire();
        // A missing load shows "—", while a missing frequency or temperature is simply left out.
        // The frequency is given in MHz and divided by 1000, so 3600 becomes "3.60 GHz".
        TexteCpu.Text = $"CPU : {(m.CpuChargePct == null ? "—" : $"{m.CpuChargePct:F0}%")}" +
                        $"{(m.CpuFrequenceMHz == null ? "" : $"  {m.CpuFrequenceMHz / 1000:F2} GHz")}" +
                        $"{(m.CpuTemperatureC == null ? "" : $"  {m.CpuTemperatureC:F0}°C")}";
        TexteRam.Text = $"RAM : {m.RamUtiliseeGo:F1} / {m.RamTotaleGo:F1} Go";
        TexteGpu.Text = $"GPU : {(m.GpuChargePct == null ? "—" : $"{m.GpuChargePct:F0}%")}" +
                        $"{(m.GpuTemperatureC == null ? "" : $"  {m.GpuTemperatureC:F0}°C")}" +
                        (m.GpuNom != null ? $"\n{m.GpuNom}" : "");
    }

    private void Entete_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
    private void BoutonFermer_Click(object sender, MouseButtonEventArgs e) => Close();
}
