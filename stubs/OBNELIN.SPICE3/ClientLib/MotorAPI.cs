// Stand-in for the maker's client library: the four motor axes of the stand-in card. A move
// reaches its target at once; its axis then waits in a queue for WaitForMoveDone. Their config and
// variables are settings of the card.
using System;
using System.Collections.Concurrent;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.ClientLib;

public partial class ClientAPI
{
    MotorAPI _Motor;
    public MotorAPI Motor => _Motor ??= new MotorAPI(this);
}

public class MotorAPI
{
    readonly ClientAPI _Client;
    readonly BlockingCollection<MotorAxis> _DoneMoves = new();

    internal MotorAPI(ClientAPI client)
    {
        _Client = client;
    }

    public double ReadPosition(MotorAxis axis) => _Client.Call(card => card.State<MotorPositions>().Values[(int)axis]);

    public void MoveAbs(MotorAxis axis, double position) => Move(axis, _ => position);
    public void MoveRel(MotorAxis axis, double distance) => Move(axis, from => from + distance);

    /// <summary>X, Y, Z and M are the axes 0 to 3.</summary>
    public void MoveAbs(Point4D positions) => MoveAll(positions, MoveAbs);
    public void MoveRel(Point4D distances) => MoveAll(distances, MoveRel);

    static void MoveAll(Point4D values, Action<MotorAxis, double> move)
    {
        move(MotorAxis.Axis_0, values.X);
        move(MotorAxis.Axis_1, values.Y);
        move(MotorAxis.Axis_2, values.Z);
        move(MotorAxis.Axis_3, values.M);
    }

    void Move(MotorAxis axis, Func<double, double> target)
    {
        _Client.Call(card =>
        {
            var values = card.State<MotorPositions>().Values;
            values[(int)axis] = target(values[(int)axis]);
        });
        _DoneMoves.Add(axis);
    }

    /// <summary>Takes the next finished move; axis stays null when the timeout (ms) passes first.</summary>
    public void WaitForMoveDone(out MotorAxis? axis, int timeout)
    {
        _ = _Client.ConnectedCard;
        axis = _DoneMoves.TryTake(out var done, timeout) ? done : null;
    }

    /// <summary>Homing ends at the axis's zero. The other arguments' meaning is not known from the
    /// callers; they don't change where it ends.</summary>
    public void Home(MotorAxis axis, HomeInput input, int value, bool flag1, bool flag2) => Move(axis, _ => 0);

    /// <summary>Moves end at once, so none is left to stop; the stand-in's motors raise no alarm.</summary>
    public void Stop(MotorAxis axis) => _Client.Call(card => { });
    public void ClearAlarm(MotorAxis axis) => _Client.Call(card => { });

    public MotorConfig GetConfig() => _Client.GetSetting<MotorConfig>();
    public void SetConfig(MotorConfig config) => _Client.SetSetting(config);
    public void StoreConfig() => _Client.StoreSetting<MotorConfig>();
    public MotorVariables GetVariables() => _Client.GetSetting<MotorVariables>();
    public void SetVariables(MotorVariables variables) => _Client.SetSetting(variables);
    public void StoreVariables() => _Client.StoreSetting<MotorVariables>();
}

internal class MotorPositions
{
    public readonly double[] Values = new double[4];
}
