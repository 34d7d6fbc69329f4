using System.Collections.Concurrent;
using System.Buffers;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using System.Buffers.Binary;
using System.IO.Compression;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific;
using Microsoft.Maui.Storage;
using Microsoft.Win32;
#if WINDOWS
using Windows.Devices.Printers;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Windows.Graphics.Printing;
using Windows.UI;
using Windows.UI.Input.Inking;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Management;
using Windows.Management.Deployment;
using DocumentOutputFormat = DocumentFormat.OpenXml.Wordprocessing.OutputFormat;
using Microsoft.UI.Windowing;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.PdfObjects;
using Windows.Graphics.Imaging;
using Microsoft.UI.Xaml.Media.Imaging;
#endif
namespace LANBEVIA.App;

public partial class MainPage
{
    private long _documentChangeRevision;
    private long _presentationChangeRevision;

    private void RecordMaterialDocumentChange() =>
        _documentChangeRevision = unchecked(_documentChangeRevision + 1);
    private long? _lastSyncRevisionSucceeded;
}
