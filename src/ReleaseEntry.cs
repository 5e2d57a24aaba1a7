/*
 * A plain data holder for one release: title, date, version and text lines.
 */
using System.Collections.Generic;

internal class ReleaseEntry
{
    public string Title, Date, Version;
    public List<string> Lines = new List<string>();
}
