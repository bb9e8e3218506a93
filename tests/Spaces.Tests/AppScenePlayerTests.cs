/*
 * Runs one long script and checks everything at the end. The script picks a built-in avatar,
 * enters a workspace, and holds W for 1 s. It builds a grabbable plug and a snap socket 1 m apart
 * and drags the plug onto the socket. It then switches to touch mode, walks 1 s with the on-screen
 * stick, and opens the menu. The walking asserts read absolute z positions, so the touch-mode walk
 * is measured from where the desktop walk ended.
 */
using Melritec.Spaces.PlayerRig;
using Melritec.Spaces.RPM;
using Pritatec;
using Spaces.Common;
using UnityEngine;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>The player and rigs in the application's first scene, run from Host against the stand-in servers.</summary>
    public class AppScenePlayerTests : AppTest
    {
        [Fact]
        public void APickedAvatarIsLoadedOntoThePlayerWhoWalksCarriesAndWalksAgainInTouchMode()
        {
            Workspace(SignedIn("Paul"), "Atelier");
            // The plug and the socket share the plugTag asset, in Snappable.identificationTags and
            // SnapField.idsThatFit. That shared tag is what lets the plug fit the socket. The
            // walk-stick drag of 0,100 is upward on screen, the same forward direction as W.
            string log = App("click menu/button_Avatar\nwait 1\nclick menu/content_Avatar/builtIns/pageContainer/#0/builtinavatar00000000002\nwait 1\n"
                + "click menu/button_Workspaces\nwait 0.5\nclick menu/content_Workspaces/workspacePage/workspacesHolder/#0/openWorkSpacePopupButton\n"
                + "click menu/roomEnteringPopup/enterMultiUserButton\nwait 6\n"
                + "call EngineInput.Press W\nwait 1\nprint avatar(Clone)/avatar.RPM_Avatar2DAnimationController.PlayerAnimationRef.IsWalking\ncall EngineInput.Release W\n"
                + "asset plugTag IdentificationTag\nnew plug BoxCollider Rigidbody Grabbable Snappable\nset plug.layer 8\nset plug.Transform.localPosition -0.5,1.2,4\n"
                + "set plug.Rigidbody.isKinematic true\nset plug.Grabbable.connectedRigidbody plug\nset plug.Grabbable.rbToApplyForceOn plug\nset plug.Snappable.identificationTags plugTag\n"
                + "new socket SnapField BoxCollider\nset socket.Transform.localPosition 0.5,1.2,4\nset socket.BoxCollider.isTrigger true\nset socket.SnapField.idsThatFit plugTag\n"
                + "click plug down\nclick socket up\nwait 0.5\n"
                + "key Escape\nclick playerMenu/menuPanel/mainMenuButton\nwait 0.5\nclick menu/touchModeButton\nkey Escape\nkey Escape\n"
                + "click rigs/mobile/controls/walkStick down\ndrag 0,100\nwait 1\nclick rigs/mobile/controls/walkStick up\nclick rigs/mobile/controls/menuButton");

            // Reads the avatar actually mounted on the local player's rig, not the menu's preview.
            var avatar = SpacesPlayer.LocalPlayer.GetComponentInChildren<RPM_AvatarToPlayerRig>().AvatarGO.transform;
            // The loaded avatar object is named after the chosen built-in entry and sits under a
            // "prefabRoot" parent.
            Assert.Equal(("RPM Custom Avatar: builtinavatar00000000002", "prefabRoot"), (avatar.name, avatar.parent.name));
            Assert.Contains("PlayerAnimationRef.IsWalking = True", log); // the networked walking state
            // The last argument is the precision, so 2.0 is matched after rounding both values to
            // one decimal.
            Assert.Equal(2f, SpacesRigManager.Instance.DesktopRig.transform.position.z, 1); // 1 s at 2 m/s
            var socket = GameObject.Find("socket").GetComponent<SnapField>();
            Assert.True(socket.IsItemInPlace);
            // When the socket snaps the plug, it moves the plug to exactly the socket's position.
            Assert.Equal(socket.transform.position, GameObject.Find("plug").transform.position);
            Assert.Equal(SpacesPlayerRigType.Mobile, SpacesRigManager.Instance.CurrentRigType);
            // 3.6 m is the 2 m from the desktop walk plus 1.6 m from one second at 0.8 × 2 m/s.
            // This shows the mobile rig takes over where the desktop rig stopped.
            Assert.Equal(3.6f, SpacesRigManager.Instance.CurrentRig.transform.position.z, 1); // 1 s at 0.8 of 2 m/s
            Assert.True(GameObject.Find("playerMenu/menuPanel").activeSelf);
            // The check is case-sensitive, so only a lower-case "error" in the log fails it.
            Assert.DoesNotContain("error", log);
            NothingFailed();
        }
    }
}
