/*
 * Declares delegates that map a float, integer rectangle or integer point to another of its own
 * type, plus an image-change event handler.
 */
using DRWPF.SydeRio;
using System;

namespace DRWPF.Templates
{
    public delegate float FloatConverter(float f);

    public delegate RectangleInt RectConverter(RectangleInt p);

    public delegate PointInt PointConverter(PointInt p);

    public delegate void ImageChanged(object sender, EventArgs e);
}
