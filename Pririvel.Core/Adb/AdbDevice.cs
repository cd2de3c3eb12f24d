/*
 * Immutable record with value equality, holding a device's serial, state and model strings.
 */
namespace Pririvel.Core.Adb;

public record AdbDevice(string Serial, string State, string Model);
