namespace SolnoVia;

/// <summary>
/// One message from the page. Coordinates are normalized 0..1 on the target monitor;
/// Click, Start and Persist are 0/1 flags.
/// </summary>
public class BridgeMessage
{
    /// <summary>
    /// Selects the action in App.Route.
    /// </summary>
    public string? Type { get; set; }
    public string? User { get; set; }
    public string? Color { get; set; }
    public string? Label { get; set; }
    public string? Kind { get; set; }
    public string? Text { get; set; }

    /// <summary>Index of the target monitor.</summary>
    public int Monitor { get; set; }

    public double X { get; set; }
    public double Y { get; set; }
    public double Ax { get; set; }
    public double Ay { get; set; }
    public double Bx { get; set; }
    public double By { get; set; }

    /// <summary>
    /// A JSON true or false does not bind to int, so such a message fails to parse and is dropped.
    /// </summary>
    public int Click { get; set; }
    public int Start { get; set; }
    public int Persist { get; set; }
}
