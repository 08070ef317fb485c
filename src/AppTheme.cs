/*
 * Names the three themes the app can use: Light, Dark, Contrast.
 */
using System.Windows;

namespace DiskCleaner;

public enum AppTheme { Light, Dark, Contrast }
