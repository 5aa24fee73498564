/*
 * Picks a background brush for a message bubble from a MultiBinding. The first value chooses the
 * colour family, and an optional second boolean switches between a dark palette and a pale default
 * one.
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
/// Converts a BubbleType (or HandlingTarget) to a SolidColorBrush background.
/// MultiBinding: value[0] = BubbleType, value[1] = HandlingTarget (bool, optional).
/// </summary>
public class BubbleTypeToBackgroundConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // If the first value is missing or is not a BubbleType, the bubble falls back to Success
        // and gets the green colours instead of failing.
        var bubbleType = values[0] is BubbleType bt ? bt : BubbleType.Success;

        // Check HandlingTarget (2nd binding)
        if (values.Length > 1 && values[1] is bool isHandling && isHandling)
        {
            // The dark palette applies only when a second value exists and is exactly true. Null,
            // false or a non-bool keeps the pale palette. Any BubbleType not listed takes the blue
            // arm, and every call returns a newly built brush.
            return bubbleType switch
            {
                BubbleType.Success => new SolidColorBrush(Color.FromRgb(0x1B, 0x5E, 0x20)),   // Dark green
                BubbleType.Warning => new SolidColorBrush(Color.FromArgb(0x4D, 0xE6, 0x51, 0x00)), // Dark orange (30%)
                BubbleType.Error => new SolidColorBrush(Color.FromArgb(0x4D, 0xB7, 0x1C, 0x1C)),   // Dark red (30%)
                _ => new SolidColorBrush(Color.FromRgb(0x1E, 0x3A, 0x5F)),   // Dark blue
            };
        }

        // Inactive
        return bubbleType switch
        {
            BubbleType.Success => new SolidColorBrush(Color.FromRgb(0xE8, 0xF5, 0xE9)),
            BubbleType.Warning => new SolidColorBrush(Color.FromRgb(0xFF, 0xF3, 0xE0)),
            BubbleType.Error => new SolidColorBrush(Color.FromRgb(0xFF, 0xEB, 0xEE)),
            _ => new SolidColorBrush(Color.FromRgb(0xE3, 0xF2, 0xFD)),
        };
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
