/*
 * Asks the user once per device whether to approve a LAN device that requested approval.
 * _approvalPromptDeviceIds blocks duplicate prompts: the id is removed after approval or a
 * failure, so a later request prompts again, but stays after "later" or when the device is unknown
 * or already approved.
 */
using LANBEVIA.Core.Models;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Services;
using ZXing.Net.Maui;

namespace LANBEVIA.App;

public partial class MainPage
{
    private async Task HandleDeviceApprovalRequiredAsync(LanApprovedDevice device)
    {
        // Add returns false when this id already has a prompt, so the request is dropped.
        if (!_approvalPromptDeviceIds.Add(device.DeviceId))
            return;

        try
        {
            // Device state is read from the current approved-devices list, not from the passed
            // object.
            var approved = _lanSync.ApprovedDevices.FirstOrDefault(item => item.DeviceId == device.DeviceId);
            if (approved is null || approved.Approved)
                return;

            // Shows the display name alone when it equals the device name, otherwise both on two
            // lines.
            var details = approved.DisplayName == approved.DeviceName
                ? approved.DisplayName
                : $"{approved.DisplayName}\n{approved.DeviceName}";
            var approve = await DisplayAlert(TabletApprovalTitleText(),
                TabletApprovalMessageText(details, approved.DeviceId),
                TabletApprovalApproveText(),
                TabletApprovalLaterText());
            if (approve)
            {
                _lanSync.ApproveDevice(device.DeviceId);
                _approvalPromptDeviceIds.Remove(device.DeviceId);
                MessageLabel.Text = DeviceApprovedMessageText();
                await DisplayAlert(TabletApprovalTitleText(), DeviceApprovedMessageText(), "OK");
            }
            else
            {
                MessageLabel.Text = TabletApprovalPendingText();
            }
        }
        catch (Exception ex)
        {
            _approvalPromptDeviceIds.Remove(device.DeviceId);
            // IO and access errors while logging are swallowed so the message label is still
            // updated.
            try { await _crashLog.RecordAsync(ex); }
            catch (Exception logError) when (logError is IOException or UnauthorizedAccessException) { }
            MessageLabel.Text = TabletApprovalPendingText();
        }
    }
}
