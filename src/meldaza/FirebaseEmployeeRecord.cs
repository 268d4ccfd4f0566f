/*
 * Holds an employee record read from empleados/{uid} and a success-or-failure result that carries
 * a message.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace Meldaza;

/// <summary>
/// Defaults apply only to properties left unset; the access loader sets every one, so a missing
/// origen there becomes "" rather than "pos".
/// </summary>
internal sealed class FirebaseEmployeeRecord
{
    public string Id { get; set; } = "";
    public string NegocioId { get; set; } = "";
    public string OwnerUid { get; set; } = "";
    public string Email { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Rol { get; set; } = "cajero";
    public bool Activo { get; set; } = true;
    public string Origen { get; set; } = "pos";
}

/// <summary>
/// Private setters mean instances come only from Ok or Fail, keeping Success and Message in step.
/// </summary>
internal sealed class FirebaseEmployeeResult
{
    public bool Success { get; private set; }

    public string Message { get; private set; } = "";

    public static FirebaseEmployeeResult Ok(string message)
    {
        return new FirebaseEmployeeResult { Success = true, Message = message };
    }

    public static FirebaseEmployeeResult Fail(string message)
    {
        return new FirebaseEmployeeResult { Success = false, Message = message };
    }
}
