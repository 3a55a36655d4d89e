/*
 * Names each page of the search-management screen; the members have no explicit values, so their
 * numbers follow declaration order from zero.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ValroTra.Clipboard;
using Microsoft.Win32;
using TabControl = System.Windows.Controls.TabControl;

namespace ValroTra.Applications.Search;

public enum SearchManagementPage
{
    Sources,
    Folders,
    Urls,
    Texts,
    Clipboard,
    Calculator,
    Browser,
}
