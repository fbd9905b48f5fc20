/*
 * Device condition; Dto.Device sends the member name as state.
 */
namespace PiloteHub.Models;

public enum DeviceState
{
    Ok,
    MissingDriver,
    Problem,
    Disabled
}
