/*
 * Defines a four-member result enum whose members take values 0 to 3 in declaration order.
 */
using System.Windows;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Runtime.Versioning;

namespace Melronex.Browser;

public enum NetworkSaveResult {
    /// <summary>
    /// New is 0, the enum's default value.
    /// </summary>
    New,
    Updated,
    AlreadySaved,
    Waiting
}
