/*
 * Enumerates ten tool values, from Select through Crop, with no attached data.
 */
namespace Welmetia;

internal enum AnnotTool { Select, Arrow, Box, Ellipse, Pen, Highlight, Number, Text, Blur, Crop }
