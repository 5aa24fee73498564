/*
 * Picks the text brush for a message bubble from the same MultiBinding values as the background
 * converter, so text and background switch palettes together. The first value chooses the colour
 * family, and an optional boolean second value selects the light-on-dark set.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using AIAssistantClient.Models;
using Color = System.Windows.Media.Color;

namespace AIAssistantClient.Views;

/// <summary>
/// Converts a BubbleType (or HandlingTarget) to a SolidColorBrush foreground.
/// MultiBinding: value[0] = BubbleType, value[1] = HandlingTarget (bool, optional).
/// </summary>
public class BubbleTypeToForegroundConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // If the first value is absent or is not a BubbleType, the converter treats it as Success,
        // matching the background converter's fallback.
        var bubbleType = values[0] is BubbleType bt ? bt : BubbleType.Success;

        // Check HandlingTarget (2nd binding)
        if (values.Length > 1 && values[1] is bool isHandling && isHandling)
        {
            // The light tones are used only when the second value is the boolean true, so they sit
            // on the dark backgrounds. Unlisted BubbleType values get the blue entry.
            return bubbleType switch
            {
                BubbleType.Success => new SolidColorBrush(Color.FromRgb(0xA5, 0xD6, 0xA7)),
                BubbleType.Warning => new SolidColorBrush(Color.FromRgb(0xFF, 0xB7, 0x4D)),
                BubbleType.Error => new SolidColorBrush(Color.FromRgb(0xEF, 0x53, 0x50)),
                _ => new SolidColorBrush(Color.FromRgb(0x90, 0xCA, 0xF9)),
            };
        }

        // Inactive
        return bubbleType switch
        {
            BubbleType.Success => new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32)),
            BubbleType.Warning => new SolidColorBrush(Color.FromRgb(0xE6, 0x51, 0x00)),
            BubbleType.Error => new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28)),
            _ => new SolidColorBrush(Color.FromRgb(0x15, 0x65, 0xC0)),
        };
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
