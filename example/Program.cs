/*
 * The start, the host's part and no more: the stand-in loader loads the mod, the stand-in game
 * spawns the player over a floor, and a player taps B twice, rests, and taps B twice again.
 */
using System;
using Il2CppSLZ.Marrow;
using MelonLoader;
using StandIn;
using UnityEngine;

Game.AddBox(new Vector3(0f, -0.5f, 0f), new Vector3(20f, 1f, 20f));   // a floor whose top is y = 0
RigManager player = Game.Spawn(new Vector3(0f, 1f, 0f));
PhysicsRig rig = player.physicsRig;
BaseController right = player.controllerRig.rightController;
Loader.Load("QuestRagdoll");
Loader.Run(0.5);

void Say(string what) => Console.WriteLine(
    $"{Time.unscaledTimeAsDouble,5:0.00} s  {what,-34} limp: {(rig.shutdown || !rig._ballLocoEnabled ? "yes" : "no "),-3}  " +
    $"pelvis y {rig.torso.rbPelvis.position.y:0.00}  feet y {rig.rbFeet.position.y:0.00}  knee spring {rig.kneePelvisJoint.yDrive.positionSpring:0}");

void DoubleTap()
{
    for (int tap = 0; tap < 2; tap++)
    {
        Game.HoldB(right, true);
        Loader.Run(0.1);
        Game.HoldB(right, false);
        Loader.Run(0.1);
    }
}

Say("standing");
DoubleTap();
Say("B tapped twice");
// The game's physics lets the limp body slump to the floor; here each body sinks to 0.15 in 0.2 s.
foreach (Rigidbody body in rig.selfRbs) body.velocity = new Vector3(0f, (0.15f - body.position.y) / 0.2f, 0f);
Loader.Run(0.2);
foreach (Rigidbody body in rig.selfRbs) body.velocity = Vector3.zero;
Loader.Run(1);
Say("lying on the floor");
DoubleTap();
Loader.Run(0.1);
Say("B tapped twice again");
Loader.Run(0.5);
Say("risen");
