/*
 * Runs a smoke test that adds a virtual Gamepad to the Input System, queues state events on it,
 * and checks that the real player controller, camera, pause menu, skills screen, delivery order
 * dropdown and tool bindings react as expected. Run advances Check and the Hold/Tap coroutines it
 * yields by flattening them on a stack. It enforces a 45-second real-time deadline and quits the
 * application with exit code 1 on any failure or 0 on success. Check snapshots global and player
 * state first, sets up a fixed fixture, and runs its assertions in a fixed order. Its finally
 * block restores the snapshot, and that block also runs when Run disposes the suspended enumerator
 * after a failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;

/// <summary>
/// Exercises queued Gamepad state through actual InputAction reads and then
/// through the real controller/UI state machines.
/// </summary>
public static class GamepadRuntimeHarness
{
    /// <summary>
    /// Acts as the driver coroutine. An exception thrown while advancing any nested enumerator, or
    /// while disposing one, ends the loop and is reported once at the end.
    /// </summary>
    public static IEnumerator Run()
    {
        // After the loop, guard.Failed can fail the run even when no exception escaped, and
        // guard.Report supplies the message in that case.
        using (SmokeLogGuard guard = new SmokeLogGuard())
        {
            // The top of the stack is the enumerator being advanced. When Check yields a Hold or
            // Tap enumerator, it is pushed and run to exhaustion, then popped so its parent
            // resumes on the next iteration.
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            Exception failure = null;
            stack.Push(Check());
            // Real time is used so that the deadline keeps running while Time.timeScale is 0
            // during the paused phases.
            float deadline = Time.realtimeSinceStartup + 45f;
            try
            {
                while (stack.Count > 0 && failure == null)
                {
                    bool moved = false;
                    object current = null;
                    // C# does not allow yield return inside a try that has a catch clause.
                    // MoveNext is therefore wrapped here to capture exceptions, and the yield
                    // happens outside at the bottom of the loop.
                    try
                    {
                        if (Time.realtimeSinceStartup > deadline)
                            throw new TimeoutException("Controller check exceeded 45 seconds.");
                        moved = stack.Peek().MoveNext();
                        if (moved) current = stack.Peek().Current;
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                    }
                    // Breaking out leaves the remaining enumerators on the stack for the finally
                    // block to dispose.
                    if (failure != null) break;
                    if (!moved)
                    {
                        // Once an enumerator is exhausted it is popped and disposed, and the loop
                        // continues with its parent on the next pass.
                        try { (stack.Pop() as IDisposable)?.Dispose(); }
                        catch (Exception ex) { failure = ex; }
                        continue;
                    }
                    // Values that are not IEnumerator, such as null from Hold and Tap, are passed
                    // up to Unity, which waits one frame before resuming.
                    IEnumerator nested = current as IEnumerator;
                    if (nested != null)
                    {
                        stack.Push(nested);
                        continue;
                    }
                    yield return current;
                }
            }
            finally
            {
                // Disposes top-down, so Hold/Tap go before Check. Disposing a suspended Check runs
                // its finally block and restores the scene. Only the first exception is kept.
                while (stack.Count > 0)
                {
                    try { (stack.Pop() as IDisposable)?.Dispose(); }
                    catch (Exception ex) { if (failure == null) failure = ex; }
                }
            }

            // An exception message takes precedence over the guard's report when both exist.
            if (failure != null || guard.Failed)
            {
                Debug.LogError("[GamepadRuntimeHarness] FAIL: " + (failure?.ToString() ?? guard.Report));
                Application.Quit(1);
            }
            else
            {
                Debug.LogWarning("GAMEPAD CHECK COMPLETE · queued device movement/look/jump, pause and skills, UI Toolkit dropdown, cancel isolation, tool binding edges. Physical parcel manipulation and hardware compatibility are not covered.");
                Application.Quit(0);
            }
        }
    }

    private static IEnumerator Check()
    {
        Require(DorsatorSystems.IsSmokeTest, "Requires the isolated smoke save.");
        FirstPersonController player = UnityEngine.Object.FindFirstObjectByType<FirstPersonController>();
        PauseMenuManager pause = UnityEngine.Object.FindFirstObjectByType<PauseMenuManager>();
        Camera camera = player != null ? player.GetComponentInChildren<Camera>() : null;
        Require(player != null && camera != null && pause != null && EventSystem.current != null,
            "Player, camera, pause menu and EventSystem must be installed.");

        // The values captured here are put back in Check's finally block regardless of where an
        // assertion fails.
        CharacterController body = player.GetComponent<CharacterController>();
        ExhibitionState previousState = ExhibitionState.Current;
        Vector3 oldPosition = player.transform.position;
        Quaternion oldRotation = player.transform.rotation;
        float oldTime = Time.timeScale;
        CursorLockMode oldCursor = Cursor.lockState;
        bool oldVisible = Cursor.visible;
        bool oldMove = player.canMove;
        bool oldBackground = Application.runInBackground;
        InputSettings.BackgroundBehavior oldInputBackground = InputSystem.settings.backgroundBehavior;
        Gamepad priorPad = Gamepad.current;
        Gamepad pad = null;
        ArtDeliveryOrder order = null;

        try
        {
            Application.runInBackground = true; // isolate modal input from desktop focus races
            InputSystem.settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
            // Later checks compare funds with 120 and orders with 3. The harness never sets those
            // values itself, so they rely on this fresh state.
            ExhibitionState.Current = new ExhibitionState();
            pause.HideMenu();
            UnityEngine.Object.FindFirstObjectByType<GalleryProgressionView>()?.Close();
            Time.timeScale = 1f;
            player.canMove = true;
            // The CharacterController is disabled around the teleport so it cannot override the
            // transform write. For height 2 and center.y 1, y = 1 - 1 + 0.1 = 0.1, placing the
            // capsule bottom 0.1 above world y = 0.
            body.enabled = false;
            player.transform.SetPositionAndRotation(new Vector3(0f, body.height * 0.5f - body.center.y + 0.1f,
                ArtWorldLayout.WarehouseCenter.z), Quaternion.identity);
            body.enabled = true;
            // MakeCurrent points Gamepad.current at the new virtual device in place of any
            // existing pad.
            pad = InputSystem.AddDevice<Gamepad>();
            pad.MakeCurrent();

            // A neutral hold gives the device time to register before Connected is checked.
            yield return Hold(pad, default(GamepadState), 0.25f);
            Require(GamepadInput.Connected, "The added Gamepad was not recognized.");
            Vector3 origin = player.transform.position;
            // A 0.65 forward deflection for 0.35 s must move the player more than 0.2 units in the
            // horizontal plane. The neutral hold that follows stops it before the measurement.
            yield return Hold(pad, new GamepadState { leftStick = Vector2.up * 0.65f }, 0.35f);
            yield return Hold(pad, default(GamepadState), 0.15f);
            Require(Vector2.Distance(new Vector2(origin.x, origin.z), new Vector2(player.transform.position.x,
                player.transform.position.z)) > 0.2f, "Analog left-stick input did not move the actual CharacterController.");

            Quaternion facing = player.transform.rotation;
            Quaternion pitch = camera.transform.localRotation;
            // Yaw is measured on the player transform and pitch on the camera's local rotation,
            // with thresholds of 3 and 1 degrees.
            yield return Hold(pad, new GamepadState { rightStick = new Vector2(0.65f, 0.4f) }, 0.2f);
            yield return Hold(pad, default(GamepadState), 0.1f);
            Require(Quaternion.Angle(facing, player.transform.rotation) > 3f &&
                Quaternion.Angle(pitch, camera.transform.localRotation) > 1f,
                "Right-stick yaw/pitch did not reach the actual camera.");

            Require(body.isGrounded, "Movement fixture did not settle on the receiving-room floor.");
            float groundY = player.transform.position.y;
            // A press of only 0.09 s must already raise the player by 0.08. The 1 s neutral hold
            // afterwards lets the player land before the flight check.
            yield return Hold(pad, Button(GamepadButton.South), 0.09f);
            Require(player.transform.position.y > groundY + 0.08f, "South did not jump.");
            yield return Hold(pad, default(GamepadState), 1f);
            Require(!player.IsFlying, "A starter gallery acquired flight from a jump.");
            Debug.Log("[GamepadRuntimeHarness] PASS actual movement, camera and jump");

            yield return Tap(pad, GamepadButton.Start);
            Require(pause.IsPaused && Time.timeScale == 0f && !player.canMove, "Start did not open and freeze the pause menu.");
            Require(EventSystem.current.currentSelectedGameObject?.name == "Resume", "Pause did not initially select Resume.");
            origin = player.transform.position;
            facing = player.transform.rotation;
            // Full stick deflection while paused must leave position and rotation essentially
            // unchanged.
            yield return Hold(pad, new GamepadState { leftStick = Vector2.up, rightStick = Vector2.right }, 0.15f);
            Require(Vector3.Distance(origin, player.transform.position) < 0.001f &&
                Quaternion.Angle(facing, player.transform.rotation) < 0.01f, "Menu stick input leaked into the world.");
            yield return Hold(pad, default(GamepadState), 0.12f);
            yield return Tap(pad, GamepadButton.Start);
            Require(!pause.IsPaused, "Start failed to close its own menu.");

            // Reopening the pause menu tests navigation, which expects OrderArtwork to be the next
            // control below Resume.
            yield return Tap(pad, GamepadButton.Start);
            yield return Tap(pad, GamepadButton.DpadDown);
            Require(EventSystem.current.currentSelectedGameObject?.name == "OrderArtwork", "D-pad did not navigate Resume to Order artwork.");
            yield return Tap(pad, GamepadButton.DpadUp);
            Require(EventSystem.current.currentSelectedGameObject?.name == "Resume", "D-pad Up did not return to Resume.");
            // If South both submitted Resume and jumped, the height would rise past 0.05.
            float beforeResumeY = player.transform.position.y;
            yield return Tap(pad, GamepadButton.South);
            Require(!pause.IsPaused && player.canMove && Time.timeScale == 1f, "South did not submit Resume exactly once.");
            Require(player.transform.position.y < beforeResumeY + 0.05f, "Menu submit also triggered a world jump.");
            Require(EventSystem.current.currentSelectedGameObject == null, "Closing pause left a hidden selected control to consume world input.");

            yield return Tap(pad, GamepadButton.Select);
            GalleryProgressionView skills = UnityEngine.Object.FindFirstObjectByType<GalleryProgressionView>();
            Require(skills != null && skills.IsOpen && DorsatorGate.ProgressionActive && Time.timeScale == 0f,
                "Select did not open the skills screen.");
            yield return Tap(pad, GamepadButton.East);
            Require(!skills.IsOpen && !pause.IsPaused && !DorsatorGate.WorldInputBlocked,
                "Skills cancel also opened pause or left the world blocked.");

            // Start, D-pad Down and South open the pause menu, select OrderArtwork and submit it,
            // handing off to the delivery screen.
            yield return Tap(pad, GamepadButton.Start);
            yield return Tap(pad, GamepadButton.DpadDown);
            yield return Tap(pad, GamepadButton.South);
            order = UnityEngine.Object.FindFirstObjectByType<ArtDeliveryOrder>();
            Require(order != null && DorsatorGate.DeliveryOrderActive && !pause.IsPaused,
                "Controller menu submission did not hand off to the delivery screen.");
            // The first DropdownField in the view is taken as the quantity field. Focus may sit on
            // the field itself or on one of its children.
            DropdownField quantity = order.View.Query<DropdownField>().ToList().First();
            VisualElement initialFocus = order.View.focusController.focusedElement as VisualElement;
            Require(initialFocus != null && (initialFocus == quantity || quantity.Contains(initialFocus)),
                "Delivery did not give controller focus to its quantity field.");
            int initial = quantity.index;
            // Moves one step in whichever direction exists. Index 0 goes down to 1, and index 2
            // goes up to 1.
            int expected = initial == 0 ? 1 : initial - 1;
            yield return Tap(pad, GamepadButton.South);
            Require(OrderToolkitPointer.IsExpanded(quantity), "South did not open the native Toolkit dropdown.");

            yield return Tap(pad, initial == 0 ? GamepadButton.DpadDown : GamepadButton.DpadUp);
            yield return Tap(pad, GamepadButton.South);
            Focusable finalFocus = order.View.focusController.focusedElement;
            Require(quantity.index == expected && !OrderToolkitPointer.IsExpanded(quantity),
                "D-pad/South did not change and confirm the native Toolkit dropdown selection. " +
                $"initial={initial}, expected={expected}, actual={quantity.index}, expanded={OrderToolkitPointer.IsExpanded(quantity)}, " +
                $"focusName='{(finalFocus as VisualElement)?.name ?? "<none>"}', focusType={finalFocus?.GetType().FullName ?? "<none>"}.");
            // Funds and orders must still match the fresh state, showing that changing the
            // dropdown did not submit.
            Require(DorsatorGate.DeliveryOrderActive && ExhibitionState.Current.funds == 120 &&
                ExhibitionState.Current.orders == 3, "Dropdown selection submitted an order, spent funds or closed the menu.");
            yield return Tap(pad, GamepadButton.East);
            Require(!DorsatorGate.DeliveryOrderActive && !pause.IsPaused && !DorsatorGate.WorldInputBlocked,
                "Delivery cancel reopened pause or failed to release world input.");
            Debug.Log("[GamepadRuntimeHarness] PASS pause, skills, Toolkit dropdown and modal input isolation");

            yield return Tap(pad, GamepadButton.Start);
            int artCount = CardData.All.Count;
            // All tool bindings are pressed at once in one queued event, with both triggers fully
            // pulled.
            GamepadState actionState = new GamepadState { leftTrigger = 1f, rightTrigger = 1f }
                .WithButton(GamepadButton.RightStick).WithButton(GamepadButton.RightShoulder)
                .WithButton(GamepadButton.LeftShoulder).WithButton(GamepadButton.West)
                .WithButton(GamepadButton.North).WithButton(GamepadButton.DpadRight);
            InputSystem.QueueStateEvent(pad, actionState);
            // On the first frame, every press edge and held flag should be set.
            yield return null;
            Require(GamepadInput.PinPressed && GamepadInput.PinHeld && GamepadInput.ToolPressed &&
                GamepadInput.ToolHeld && GamepadInput.RotatePressed && GamepadInput.KnifePressed &&
                GamepadInput.DamageModifierHeld && GamepadInput.InteractPressed && GamepadInput.InspectPressed &&
                GamepadInput.FrameStep > 0, "LT/RT/R3/bumpers/face buttons/D-pad did not reach their central bindings.");
            // On the second frame with identical state, press edges must clear while held flags
            // stay set.
            yield return null;
            Require(!GamepadInput.PinPressed && !GamepadInput.ToolPressed && !GamepadInput.RotatePressed &&
                GamepadInput.PinHeld && GamepadInput.ToolHeld, "Held inputs retriggered press edges.");
            // Queuing neutral state must produce release edges on the next frame.
            InputSystem.QueueStateEvent(pad, default(GamepadState));
            yield return null;
            Require(GamepadInput.PinReleased && GamepadInput.InteractReleased && !GamepadInput.PinHeld &&
                !GamepadInput.ToolHeld, "Release edges or trigger release were lost.");
            // An extra frame separates the release from the next D-pad press.
            yield return null;
            InputSystem.QueueStateEvent(pad, Button(GamepadButton.DpadUp));
            yield return null;
            Require(GamepadInput.HeightAxis > 0, "D-pad Up did not raise the held-art axis.");
            yield return Hold(pad, default(GamepadState), 0.1f);
            Require(CardData.All.Count == artCount && ExhibitionState.Current.funds == 120 &&
                ExhibitionState.Current.orders == 3, "Paused tool bindings changed artwork or charged a delivery.");
            yield return Tap(pad, GamepadButton.East);
            Require(!pause.IsPaused, "East did not close pause.");
            Debug.Log("[GamepadRuntimeHarness] PASS tool binding edges and paused action blocking (no physical parcel assertion)");
        }
        finally
        {
            // UI is closed before the virtual pad is removed. The earlier pad is made current
            // again only if it is still attached.
            order?.Close();
            UnityEngine.Object.FindFirstObjectByType<GalleryProgressionView>()?.Close();
            pause.HideMenu();
            if (pad != null && pad.added) InputSystem.RemoveDevice(pad);
            if (priorPad != null && priorPad.added) priorPad.MakeCurrent();
            InputSystem.settings.backgroundBehavior = oldInputBackground;
            Application.runInBackground = oldBackground;
            ExhibitionState.Current = previousState;
            // The same disable-move-enable sequence as the setup applies here, so the restored
            // position is not overwritten.
            body.enabled = false;
            player.transform.SetPositionAndRotation(oldPosition, oldRotation);
            body.enabled = true;
            // The saved canMove value is assigned after this call, so the final flag is the
            // pre-test value.
            player.ResumeMovementAfterModal(true);
            player.canMove = oldMove;
            Time.timeScale = oldTime;
            Cursor.lockState = oldCursor;
            Cursor.visible = oldVisible;
        }
    }

    /// <summary>
    /// Builds a state with only that button pressed and everything else neutral.
    /// </summary>
    private static GamepadState Button(GamepadButton button)
    {
        return new GamepadState().WithButton(button);
    }

    /// <summary>
    /// Holds the press for two frames and the release for two frames. Because it counts frames, not
    /// seconds, it works while timeScale is 0.
    /// </summary>
    private static IEnumerator Tap(Gamepad pad, GamepadButton button)
    {
        InputSystem.QueueStateEvent(pad, Button(button));
        yield return null;
        yield return null; // let the same-frame read/dispatch pipeline consume the press
        InputSystem.QueueStateEvent(pad, default(GamepadState));
        yield return null;
        yield return null;
    }

    /// <summary>
    /// Queues the state once and waits in real time. The do-while yields at least one frame even
    /// when seconds is 0.
    /// </summary>
    private static IEnumerator Hold(Gamepad pad, GamepadState state, float seconds)
    {
        InputSystem.QueueStateEvent(pad, state);
        float until = Time.realtimeSinceStartup + seconds;
        do { yield return null; } while (Time.realtimeSinceStartup < until);
    }

    /// <summary>
    /// The exception thrown here is caught by Run's MoveNext wrapper and reported as the failure.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException("[GamepadRuntimeHarness] " + message);
    }
}
