/*
 * Smooths a networked body between sparse updates. Each AddUpdate makes the pose currently shown
 * the new start and the received pose the goal. The Apply/Get methods then blend from start to
 * goal over updateTime seconds. Position, body rotation and head rotation share one timestamp, so
 * all three reach their goals together. The apply methods return the unclamped fraction, which
 * callers read as staleness: values above 1 mean no update arrived for longer than updateTime.
 */
using System;
using Welremex;
using UnityEngine;

public struct BodyInterpolator {
    private Vector3 positionLast;
    private Vector3 positionGoal;
    private Quaternion rotationLast;
    private Quaternion rotationGoal;
    private Quaternion rotationHeadLast;
    private Quaternion rotationHeadGoal;
    private float updateTime;
    private double lastUpdate;

    public BodyInterpolator(float updateTime) {
        this = default(BodyInterpolator);
        this.updateTime = updateTime;
        // Default quaternions are all zero, which is not a valid rotation, so both pairs start at
        // identity.
        this.rotationLast = (this.rotationGoal = Quaternion.identity);
        this.rotationHeadGoal = (this.rotationHeadLast = Quaternion.identity);
    }

    public Vector3 GoalPosition {
        get {
            return this.positionGoal;
        }
    }

    public Quaternion GoalRotation {
        get {
            return this.rotationGoal;
        }
    }

    public Quaternion GoalRotationHead {
        get {
            return this.rotationHeadGoal;
        }
    }

    public float LastDifferenceMagnitude {
        get {
            // Distance the next blend will cover; NetworkBody uses it to choose walking over idle.
            return (this.positionGoal - this.positionLast).magnitude;
        }
    }

    public double TimeSinceUpdate {
        get {
            return Welremex.Time.SecondsSinceStartDoubleThisFrame - this.lastUpdate;
        }
    }

    public void AddUpdate(Vector3 position, Quaternion rotation, Quaternion headRotation) {
        // The partly played blend becomes the new start, so the body does not jump. With
        // updateTime 0.2 and 0.1 s since the last update, fraction is 0.5 and the new start is the
        // midpoint of the old start and goal.
        float fraction = (float)(Welremex.Time.SecondsSinceStartDoubleThisFrame - this.lastUpdate) / this.updateTime;
        fraction = Mathf.Clamp01(fraction);
        this.positionLast = Vector3.Lerp(this.positionLast, this.positionGoal, fraction);
        this.rotationLast = Quaternion.Lerp(this.rotationLast, this.rotationGoal, fraction);
        this.rotationHeadLast = Quaternion.Lerp(this.rotationHeadLast, this.rotationHeadGoal, fraction);
        this.positionGoal = position;
        this.rotationGoal = rotation;
        this.rotationHeadGoal = headRotation;
        this.lastUpdate = Welremex.Time.SecondsSinceStartDoubleThisFrame;
    }

    public float GetVehicleLerp(double timeNow, out Quaternion rotation) {
        float fraction = (float)(timeNow - this.lastUpdate) / this.updateTime;
        float time = Mathf.Clamp01(fraction);
        rotation = Quaternion.Lerp(this.rotationLast, this.rotationGoal, time);
        return fraction;
    }

    public float ApplyInterpolation(double timeNow, Transform transform) {
        float fraction = (float)(timeNow - this.lastUpdate) / this.updateTime;
        float t = Mathf.Clamp01(fraction);
        Vector3 position = Welremex.Math.Lerp(this.positionLast, this.positionGoal, t);
        Quaternion rotation = Quaternion.Lerp(this.rotationLast, this.rotationGoal, t);
        transform.SetLocalPositionAndRotation(FloatingOrigin.RealToFake(position), rotation);
        return fraction;
    }

    public Quaternion GetHeadRotation(double timeNow) {
        float time = Mathf.Clamp01((float)(timeNow - this.lastUpdate) / this.updateTime);
        return Quaternion.Lerp(this.rotationHeadLast, this.rotationHeadGoal, time);
    }
}
