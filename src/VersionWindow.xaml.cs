/*
 * Shows the running assembly's version in the version window.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace TimeAdjustTool
{
    /// <summary>
    /// Interaction logic for VersionWindow.xaml
    /// </summary>
    public partial class VersionWindow : Window
    {
        public VersionWindow()
        {
            InitializeComponent();

            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            // Minor is padded to two digits, so version 1.5 shows as "1.05"; build and revision
            // are left out.
            textVer.Text = version.Major.ToString() + "." + version.Minor.ToString("00");
        }
    }
}
