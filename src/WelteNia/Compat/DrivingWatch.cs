namespace WelteNia.Compat;

/// <summary>
/// Which driving state a watch event is about, as ChassisApi.RaiseWatch takes it. Plain ints, not an
/// enum, because RaiseWatch takes an int; any value past Reverse means the driver.
/// </summary>
internal static class DrivingWatch
{
    internal const int Lights = 0, Brake = 1, Reverse = 2, Driver = 3;
}
