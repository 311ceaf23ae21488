using Bentley.MstnPlatformNET;
using Bentley.MstnPlatformNET.WPF;
using System.Windows;
using System.Windows.Controls;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects;
using Bentley.ECObjects.Schema;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.Interop.MicroStationDGN;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Bentley.DgnPlatformNET.Elements;
using Bentley.MstnPlatformNET.InteropServices;
using Application = Bentley.MstnPlatformNET.Application;
using Bentley.DgnPlatformNET;
using System.Net.Http;

namespace WelleZo
{
    public partial class Methods
    {
    }


}
