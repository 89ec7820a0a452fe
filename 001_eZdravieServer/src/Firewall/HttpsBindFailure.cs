using System;
using ValdaTro.Firewall;

namespace eZdravieServer;

/// <summary>
/// Popis zlyhania monitoring HTTPS bindingu, aby UI mohlo používateľovi oznámiť konkrétny dôvod
/// (kolízia portu, Windows rezerva, neplatný reťazec alebo problém s certifikátom).
/// </summary>
public sealed class HttpsBindFailure
{
    /// <summary>
    /// Only stores the arguments. Nothing is validated, so a null detail or an out-of-range port is
    /// kept as given.
    /// </summary>
    public HttpsBindFailure(HttpsCertStatus status, string detail, int port,
        PortReservation.Range? reservedRange)
    {
        Status = status;
        Detail = detail;
        Port = port;
        ReservedRange = reservedRange;
    }

    /// <summary>
    /// Immutable: every property is get-only and set once here.
    /// </summary>
    public HttpsCertStatus Status { get; }
    public string Detail { get; }
    /// <summary>Port, ktorý monitoring chcel skúsiť otvoriť.</summary>
    public int Port { get; }
    /// <summary>Rozsah rezervácie, do ktorého port patrí, alebo null.</summary>
    public PortReservation.Range? ReservedRange { get; }
}
