/*
 * Lets the user pick a file and send it to one peer through a FileTransferService built on the
 * shared WebSocketManager, showing progress and failures. The constructor localizes the labels,
 * subscribes to the service's progress and failure events, and detaches the service when the
 * window closes. Both handlers run their UI updates through Dispatcher.Invoke, so the controls are
 * only touched on the window's thread.
 */
using System.IO;
using System.Windows;
using BranoMex.Services;
using Microsoft.Win32;

namespace BranoMex;

public partial class FileTransferWindow : Window
{
    private readonly FileTransferService _transfers;
    private readonly string _peerId;

    public FileTransferWindow(WebSocketManager ws, string peerId, string peerLabel)
    {
        InitializeComponent();
        _peerId = peerId;
        // The service is created here for this one peer and owned by this window.
        _transfers = new FileTransferService(ws, peerId);

        ApplyLocalization(peerLabel);

        _transfers.ProgressChanged += OnProgressChanged;
        _transfers.TransferFailed += OnTransferFailed;
        // Detaching on Closed stops the service from reporting to a window that is gone.
        Closed += (_, _) => _transfers.Detach();
    }

    private void ApplyLocalization(string peerLabel)
    {
        var loc = Localization.Instance;
        Title = loc.T("FileTransfer");
        HeaderText.Text = loc.T("FileTransfer_HeaderWithPeer", peerLabel);
        SendFileButton.Content = loc.T("FileTransfer_Send");
        TransfersGroupBox.Header = loc.T("FileTransfer_Transfers");
    }

    private async void SendFileButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog();
        if (dialog.ShowDialog(this) != true)
            return;

        // The list entry is added before the send is awaited and is never updated afterwards;
        // progress and the outcome appear only in the status text and progress bar.
        TransfersListBox.Items.Add($"{Path.GetFileName(dialog.FileName)} → {Localization.Instance.T("FileTransfer_Sending")}");
        await _transfers.SendFileAsync(dialog.FileName);
    }

    private void OnProgressChanged(TransferProgress progress)
    {
        Dispatcher.Invoke(() =>
        {
            // A zero total counts as 100%, which avoids dividing by zero; for example, 512 of 2048
            // bytes gives 25.
            double percent = progress.BytesTotal > 0
                ? (double)progress.BytesDone / progress.BytesTotal * 100
                : 100;
            TransferProgressBar.Value = percent;
            TransferStatusText.Text = progress.IsComplete
                ? Localization.Instance.T("FileTransfer_Complete", progress.FileName)
                : Localization.Instance.T("FileTransfer_Progress",
                    progress.FileName, $"{percent:F0}", $"{progress.MegabitsPerSecond:F1}");
        });
    }

    private void OnTransferFailed(string transferId, string reason)
    {
        Dispatcher.Invoke(() =>
        {
            // Four refusal reasons share one message, and any other reason gets the generic
            // failure text.
            TransferStatusText.Text = reason switch
            {
                "offer-timeout" => Localization.Instance.T("FileTransfer_OfferTimeout"),
                "size-exceeded" or "size-mismatch" or "implausible-offer" or "corrupt-chunk" =>
                    Localization.Instance.T("FileTransfer_SizeRefused"),
                _ => Localization.Instance.T("FileTransfer_Failed"),
            };
        });
    }
}
