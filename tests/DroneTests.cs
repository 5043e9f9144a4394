/*
 * Each test puts requests through Get, whose result is checked as an HTTP status code, and runs
 * frames with Frames or waits with Until. It then checks the drone's position, velocity, heading,
 * sound or animation, or the lamps, buttons and camera. Button clicks and slider moves go through
 * Program.Command, as typed lines would.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The simulated drone, steered over HTTP as Scratch does, and the screen around it.
public class DroneTests : Scene {
    private static GameObject[] Trails => GameObject.FindGameObjectsWithTag("TrailChild");

    /// <summary>
    /// Each axis is rounded to one decimal place before comparing, so against 4 both 3.96 and 4.04
    /// pass but 4.06 does not.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) {
        for (int axis = 0; axis < 3; axis++) {
            Assert.Equal(expected[axis], actual[axis], 1);
        }
    }

    /// <summary>
    /// Length one, so a camera's forward axis can be compared with the direction to the drone.
    /// </summary>
    private static Vector3 Unit(Vector3 v) {
        return v / (float)Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
    }

    [Fact]
    public void TakeOffRisesAndHoldsThenLandingBringsItDown() {
        Assert.Equal(200, Get("/takeoff"));
        Frames(1);
        Assert.Equal("TakeOff", Sound);
        Assert.True(Spinning);
        TakeOff();
        var height = drone.position.y;
        Frames(25);
        Assert.Equal(height, drone.position.y, 1);
        Assert.Equal(200, Get("/landing"));
        Frames(1);
        Assert.Equal("Landing", Sound);
        // 2.85 is 0.1 above the 2.75 start set in Program.Build, and the rotors must have stopped
        // too.
        Assert.True(Until(() => drone.position.y < 2.85f && !Spinning));
    }

    [Fact]
    public void LightLeavesTrailsAndEmergencyClearsThemAndResets() {
        TakeOff();
        Assert.Equal(200, Get("/light/1"));
        Frames(1);
        Assert.Equal(drone, Trails.Single().transform.parent);
        Assert.Equal(200, Get("/light/0"));
        Get("/set_roll/右移動/100");
        Frames(10);
        // After the light is off and the drone has moved right for ten frames, the single trail is
        // expected to have left the drone and to stay at one world spot.
        var left = Trails.Single().transform;
        var spot = left.position;
        Frames(10);
        Assert.NotEqual(drone, left.parent);
        Near(spot, left.position);
        // The root path resets: no trails remain, and the drone is back at its start and still.
        Assert.Equal(200, Get("/"));
        Frames(1);
        Assert.Empty(Trails);
        Near(new Vector3(0, 2.75f, 0), drone.position);
        Near(Vector3.zero, Velocity);
    }

    [Fact]
    public void StopHaltsTheDrone() {
        TakeOff();
        Get("/set_roll/右移動/100");
        Assert.True(Until(() => Velocity.x > 3));
        Assert.Equal(200, Get("/stop"));
        Frames(1);
        var x = drone.position.x;
        Frames(10);
        // Three decimals, so the drone may not drift more than rounding allows in the ten frames
        // after the stop.
        Assert.Equal(x, drone.position.x, 3);
    }

    [Fact]
    public void StickAxesScaleBySpeedFactorAndNegateOnTheSecondWord() {
        TakeOff();
        // The second number is the velocity axis: 0 for x, 1 for y, 2 for z. Each word here is the
        // negative direction, hence -4.
        foreach (var (path, axis) in new[] { ("/set_roll/左移動/100", 0), ("/set_gaz/下降/100", 1), ("/set_pitch/後進/100", 2) }) {
            Assert.Equal(200, Get(path));
            Frames(40);
            // 100 at the factor of 50 % is a force of 50; against the drag it settles at 4.
            Assert.Equal(-4, Velocity[axis], 1);
            Get("/stop");
        }
        Assert.Equal(200, Get("/set_yaw/左旋回/50"));
        Frames(50);
        Assert.Equal(-90, Heading, 0);
    }

    [Fact]
    public void FourAxisCommandTakesPitchRollYawGazInOrder() {
        TakeOff();
        Assert.Equal(200, Get("/pitch_roll_yaw_gaz/後進/100/右移動/50/右旋回/0/下降/25"));
        Frames(40);
        // At the factor of 50 %, pitch 後進 100, roll 右移動 50 and gaz 下降 25 give forces of -50 on z,
        // 25 on x and -12.5 on y. These settle at -4, 2 and -1.
        Near(new Vector3(2, -1, -4), Velocity);
        Assert.Equal(0, Heading, 1);
    }

    [Fact]
    public void CapTurnsByTheAngle() {
        Assert.Equal(200, Get("/cap/右旋回/90"));
        Frames(20);
        Assert.InRange(Heading, 86, 94);
    }

    [Fact]
    public void FlipPlaysItsAnimationAndSound() {
        var animator = drone.GetComponent<Animator>();
        Assert.Equal(200, Get("/flip/右"));
        Frames(1);
        Assert.Equal("FlipRightAnimation", animator.stateName);
        Assert.Equal("FlipLR", Sound);
        Assert.True(Until(() => !animator.enabled));
    }

    [Fact]
    public void BadRequestsAreRefused() {
        Assert.Equal(400, Get("/set_roll/右移動/fast"));
        Assert.Equal(400, Get("/flip/上"));
        Assert.Equal(400, Get("/jump"));
        Assert.Equal(405, Get("/takeoff", "PUT"));
        Assert.Equal(200, Get("/takeoff", "POST"));
        Frames(10);
        Assert.Equal(2.75, drone.position.y, 2);
    }

    [Fact]
    public void ScratchLampLightsOnARequestAndGoesOutAfterTwoSecondsOfSilence() {
        Assert.Equal("off", Lamp("ScratchState"));
        Get("/poll");
        Frames(2);
        Assert.Equal("on", Lamp("ScratchState"));
        Frames(50);
        Assert.Equal("on", Lamp("ScratchState"));
        Assert.True(Until(() => Lamp("ScratchState") == "off", 100));
    }

    [Fact]
    public void EditModeLocksTheOtherButtonResetsTheDroneAndDropsCommands() {
        TakeOff();
        Program.Command("click DroneState");
        Frames(1);
        Assert.False(Find<Button>("SettingsState").enabled);
        Assert.Equal(2.75, drone.position.y, 2);
        Get("/takeoff");
        Frames(30);
        Assert.Equal(2.75, drone.position.y, 2);
        Program.Command("click DroneState");
        // Checked before any frame: the second click unlocks SettingsState at once, inside the
        // listener call.
        Assert.True(Find<Button>("SettingsState").enabled);
        Frames(1);
        TakeOff();
    }

    [Fact]
    public void SliderChangesTheSpeedFactorThatReachesTheDrone() {
        TakeOff();
        Program.Command("slide Roll 100");
        Get("/set_roll/右移動/100");
        Frames(40);
        // Roll at 100 % makes the force 100, which settles at 0.08 × 100 = 8.
        Assert.Equal(8, Velocity.x, 1);
    }

    [Fact]
    public void CameraModesFollowTurnWithOrWatchTheDrone() {
        TakeOff();
        Get("/cap/右旋回/45");
        Frames(20);
        Get("/stop");
        Frames(1);
        var camera = Find<CameraController>("Main Camera");
        var view = camera.transform;
        // The camera's start minus the drone's start, which is (0, 7.25, -20).
        var offset = new Vector3(0, 10, -20) - new Vector3(0, 2.75f, 0);
        Near(drone.position + offset, view.position);

        camera.controlType = CameraCtrlType.CAM_CTRL_FPS;
        Frames(1);
        Near(drone.position + new Vector3(0, 20, 10), view.position);
        Near(drone.rotation * new Vector3(0, 0, 1), view.rotation * new Vector3(0, 0, 1));

        // TRACK_FIX_POS stays where the camera began, and TRACK keeps the offset turned with the
        // drone. In both, the camera must face the drone.
        foreach (var (type, spot) in new[] { (CameraCtrlType.CAM_CTRL_TRACK_FIX_POS, new Vector3(0, 10, -20)), (CameraCtrlType.CAM_CTRL_TRACK, drone.position + drone.rotation * offset) }) {
            camera.controlType = type;
            Frames(1);
            Near(spot, view.position);
            Near(Unit(drone.position - view.position), view.rotation * new Vector3(0, 0, 1));
        }

        camera.controlType = CameraCtrlType.CAM_CTRL_FIX;
        Frames(1);
        var (still, facing) = (view.position, view.rotation * new Vector3(0, 0, 1));
        Get("/set_gaz/上昇/100");
        Frames(10);
        Near(still, view.position);
        Near(facing, view.rotation * new Vector3(0, 0, 1));
    }
}
