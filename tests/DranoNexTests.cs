/*
 * Starts the DranoNex app in the host, clicks BackButton, and expects the current ContentPage to
 * hold an AdminPage.
 */
using DranoNex.Views.Admin;
using MauiHost;
using Microsoft.Maui.Controls;
using Xunit;

namespace Tests;

public class DranoNexTests
{
    [Fact]
    public void BackButton_PutsAdminPageIntoTheStartPage()
    {
        using var h = Host.Start("DranoNex");
        h.Click("BackButton");
        Assert.IsType<AdminPage>(((ContentPage)h.CurrentPage).Content);
    }
}
