/*
 * Tests what a loaded room builds from placeholder objects. Portals check the user's workspace
 * access against the shared platform server, and link placeholders become buttons that open their
 * URL after a confirm dialog. Typed links are corrected, quiz holders get networked quiz handlers,
 * and sync spawners create one Fusion syncer per networked component. The server's store is seeded
 * under its lock, and an auth token is saved in PlayerPrefs so the client signs in as that user.
 * BallSpawnedAtRuntime adds a spawnable prefab that is listed in the spawn controller and spawned
 * once after the room starts.
 */
using System.Linq;
using Melritec.Spaces;
using Fusion;
using Melritec.Spaces.Common.Playmaker;
using Servers;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 005: what a loaded room gets from the spawners: portals, link buttons, quizzes, sync components.</summary>
    public class MelritecSpacesRoomContentTests : RoomTest
    {
        /// <summary>
        /// Three restricted portals lead to an owned workspace, a workspace shared with the user,
        /// and a workspace of another user that is not shared. Only the first two are accessible,
        /// so entering the closed one is refused and entering the shared one proceeds.
        /// </summary>
        [Fact]
        public void PortalsCheckTheSignedInUsersWorkspaceAccess()
        {
            var server = PlatformServer.Shared;
            var (ann, token) = server.SignIn("Ann");
            var (bob, _) = server.SignIn("Bob");
            // The store is changed only while holding its lock.
            lock (server.Store)
            {
                string org = server.Store.DefaultOrg.id;
                server.Store.Workspaces.Add(new PlatformStore.Workspace { identifier = "ann-ws", owner_uuid = ann.uuid, org = org });
                var shared = new PlatformStore.Workspace { identifier = "bob-shared", owner_uuid = bob.uuid, org = org };
                // The access list is what makes the other user's workspace reachable for the
                // signed-in user.
                shared.access.Add(ann.uuid);
                server.Store.Workspaces.Add(shared);
                server.Store.Workspaces.Add(new PlatformStore.Workspace { identifier = "bob-ws", owner_uuid = bob.uuid, org = org });
            }
            // The token is stored under the client's auth key, so the room's client acts as the
            // first user.
            PlayerPrefs.SetString(Melritec.Spaces.Platform.SpacesPlatformClient.PPREF_AUTH_TOKEN, token);
            string output = Run(Room(@"
new access UserAccessCache
new portals PortalSpawner
new own Portal
set own.Portal.workspaceIdentifier ann-ws
set own.Portal.allowPublicAccess false
new shared Portal
set shared.Portal.workspaceIdentifier bob-shared
set shared.Portal.allowPublicAccess false
new closed Portal
set closed.Portal.workspaceIdentifier bob-ws
set closed.Portal.allowPublicAccess false
") + @"
call closed.PortalHandler.EnterPortal
call shared.PortalHandler.EnterPortal
");
            // The count of 2 is the owned workspace plus the shared one.
            Assert.Contains("UserAccessCache: Workspace cache updated with 2 accessible workspaces.", output);
            Assert.Contains("Player entered portal: closed\nPortalHandler: User does not have access to this portal destination.", output);
            Assert.Contains("EnterWorkspace, workspace_identifier: bob-shared", output);
            // The portal spawner gives each of the three portals its own handler.
            Assert.Equal(3, Object.FindObjectsOfType<PortalHandler>().Length); // one handler per portal
            var helper = Find<RoomLoadingHelper>();
            // Entering the shared portal sets the helper to load that workspace at startup.
            Assert.Equal("bob-shared", helper.workspaceIdentifier);
            Assert.True(helper.loadRoomOnStartup);
        }

        /// <summary>
        /// The restricted portal itself names no workspace; its saved settings supply ann-saved,
        /// which the user owns. So the denied indicator stays hidden and the portal is entered.
        /// </summary>
        [Fact] // a saved restricted portal is checked with the workspace it restores
        public void SavedRestrictedPortalIsCheckedWithItsRestoredWorkspace()
        {
            var server = PlatformServer.Shared;
            var (ann, token) = server.SignIn("Ann");
            lock (server.Store)
                server.Store.Workspaces.Add(new PlatformStore.Workspace { identifier = "ann-saved", owner_uuid = ann.uuid, org = server.Store.DefaultOrg.id });
            PlayerPrefs.SetString(Melritec.Spaces.Platform.SpacesPlatformClient.PPREF_AUTH_TOKEN, token);
            // "wait 1" lets the saved settings and the access cache fill in before the portal is
            // entered.
            string output = Run(Room("new access UserAccessCache") + @"
new saved WorkspaceObject PortalSettings
set saved.WorkspaceObject.portalWSIdentifier ann-saved
set saved.WorkspaceObject.portalAllowPublicAccess false
new saved/door Portal PortalHandler
set saved/door.Portal.allowPublicAccess false
new saved/door/denied
set saved/door.PortalHandler.accessDeniedIndicator saved/door/denied
wait 1
call saved/door.PortalHandler.EnterPortal
");
            Assert.False(GameObject.Find("saved/door").transform.Find("denied").gameObject.activeSelf);
            Assert.Contains("EnterWorkspace, workspace_identifier: ann-saved", output);
        }
    
        /// <summary>
        /// The placeholder's preview child is replaced by one button clone carrying its label and
        /// its background choice. Clicking the button and then confirming opens the URL.
        /// </summary>
        [Fact]
        public void LinkButtonPlaceholdersBecomeButtonsThatOpenTheirLinkAfterConfirmation()
        {
            // The button's onClick is wired to OpenConfirmDialog, so a click opens the dialog
            // instead of the link.
            Run(Room(@"
new dialog ConfirmDialog
new links LinkButtonSpawner
new prefabs/uiLink UILinkButton Button
set prefabs/uiLink.Button.onClick prefabs/uiLink.UILinkButton.OpenConfirmDialog
set links.LinkButtonSpawner.UIButtonPrefab prefabs/uiLink
new shop LinkButton
new shop/preview
set shop.LinkButton.url https://shop.example.org
set shop.LinkButton.label Shop
set shop.LinkButton.useBackground false
") + @"
click shop/uiLink(Clone)
click dialog/confirmButton
");
            var button = GameObject.Find("shop").GetComponentInChildren<UILinkButton>();
            // After the spawn the clone is the placeholder's only child; the preview is gone.
            Assert.Equal(1, GameObject.Find("shop").transform.childCount);
            Assert.Equal("Shop", button.label.text);
            // Because useBackground is false, the button's image is disabled.
            Assert.False(button.buttonImage.enabled);
            Assert.Contains("OpenURL: https://shop.example.org", Logs);
        }

        /// <summary>
        /// Setting LinkUrl corrects the text before it reaches the button, and opening an empty URL
        /// logs an error.
        /// </summary>
        [Fact]
        public void ALinkTypedIntoTheEditorIsCorrectedToAWebAddress()
        {
            Engine.BeginLoad();
            var go = new GameObject("link", typeof(NetworkObject), typeof(WorkspaceObject), typeof(LinkButtonSettings));
            new GameObject("button", typeof(UILinkButton)).transform.SetParent(go.transform);
            Engine.EndLoad();
            var settings = go.GetComponent<LinkButtonSettings>();
            settings.LinkUrl = "example.com\n";
            Assert.Equal("https://example.com", go.GetComponentInChildren<UILinkButton>().url);
            Assert.Equal("Warning: URL was automatically corrected from 'example.com\n' to 'https://example.com'", Logs.Last());
            settings.LinkUrl = "www.x.de";
            Assert.Equal("www.x.de", go.GetComponent<WorkspaceObject>().link.ToString());
            go.GetComponentInChildren<UILinkButton>().url = "";
            go.GetComponentInChildren<UILinkButton>().OpenUrl();
            Assert.Equal("Error: No url was assigned to open", Logs.Last());
        }
    
        /// <summary>
        /// Two holders share the same quiz data. Each should get a networked handler at its own
        /// position with that data, and the room should have a single popup.
        /// </summary>
        [Fact]
        public void EachQuizHolderGetsANetworkedQuizWithItsQuestionsAndOnePopupExists()
        {
            // stationA sits at x = 3 so that the handler's position is shown to be copied from its
            // holder.
            Run(Room(@"
asset q1 QuizData
set q1.QuizQuestion Wie viel Volt?
new quizzes QuizSpawner
new prefabs/quiz NetworkObject QuizHandler
new prefabs/quiz/zone QuizZone BoxCollider
set prefabs/quiz.QuizHandler.QuizZone prefabs/quiz/zone
new prefabs/quizPopup QuizPopup
set quizzes.QuizSpawner.quizPrefab prefabs/quiz
set quizzes.QuizSpawner.quizPopupPrefab prefabs/quizPopup
new stationA QuizHolder
set stationA.QuizHolder.quizData q1
set stationA.Transform.localPosition 3,0,0
new stationB QuizHolder
set stationB.QuizHolder.quizData q1
"));
            foreach (var holder in Object.FindObjectsOfType<QuizHolder>())
            {
                var quiz = holder.GetComponentInChildren<QuizHandler>();
                Assert.Same(holder.quizData[0], quiz.quizData[0]);
                Assert.Equal(holder.transform.position, quiz.transform.position);
                Assert.NotNull(quiz.Object);
            }
            Assert.Single(Object.FindObjectsOfType<Pritatec.QuizPopup>());
            // With no players present, a spawned quiz ends itself and logs under its clone's name.
            Assert.Contains("QuizHandler (quiz(Clone)): No players anymore, end quiz.", Logs);
        }
    
        /// <summary>
        /// Each networked component gets a syncer named after its object: "SYNCER", "EVENT-SYNCER"
        /// or "FSM-SYNCER" with the FSM name added.
        /// </summary>
        [Fact]
        public void TheFirstUserSpawnsOneSyncerOfTheRightKindPerNetworkedComponent()
        {
            // Sixty-five active states with netIds 100 to 164 is one more than a single
            // active-state syncer holds, so a second syncer is needed.
            string states = string.Concat(Enumerable.Range(0, 65).Select(i => $"new state{i} SpacesNetworkActiveState\nset state{i}.SpacesNetworkActiveState.netId {i + 100}\n"));
            Run(Room(states + @"
new syncers SpacesNetworkComponentSyncSpawner SpacesNetworkVariableSyncSpawner SpacesNetworkEventSyncSpawner SpacesNetworkActiveStateSyncSpawner SpacesNetworkSpawnableSyncSpawner PlayMakerFSMSyncSpawner
new prefabs/componentSync NetworkObject SpacesNetworkComponentSyncFusion
new prefabs/variableSync NetworkObject SpacesNetworkVariableSyncFusion
new prefabs/eventSync NetworkObject SpacesNetworkEventSyncFusion
new prefabs/activeSync NetworkObject SpacesNetworkActiveStateSyncFusion
new prefabs/spawnableSync NetworkObject SpacesNetworkSpawnableSyncFusion
new prefabs/fsmSync NetworkObject PlayMakerFsmSyncFusion
set syncers.SpacesNetworkComponentSyncSpawner.spacesNetworkComponentSyncPrefab prefabs/componentSync
set syncers.SpacesNetworkVariableSyncSpawner.spacesNetworkVariableSyncPrefab prefabs/variableSync
set syncers.SpacesNetworkEventSyncSpawner.spacesNetworkEventSyncPrefab prefabs/eventSync
set syncers.SpacesNetworkActiveStateSyncSpawner.spacesNetworkActiveStateSyncPrefab prefabs/activeSync
set syncers.SpacesNetworkSpawnableSyncSpawner.spacesNetworkSpawnableSyncPrefab prefabs/spawnableSync
set syncers.PlayMakerFSMSyncSpawner.PlayMakerFSMSyncerPrefab prefabs/fsmSync
new crate SpacesNetworkIdentity SpacesNetworkTransform
set crate.SpacesNetworkIdentity.netId 11
new lamp SpacesNetworkIdentity SpacesNetworkBool
set lamp.SpacesNetworkIdentity.netId 12
new bell SpacesNetworkIdentity SpacesNetworkEvent
set bell.SpacesNetworkIdentity.netId 13
new door SpacesNetworkIdentity SpacesNetworkPlayMakerFSM PlayMakerFSM
set door.SpacesNetworkIdentity.netId 14
set door.PlayMakerFSM.FsmName DoorFSM
new spawnControl SpacesNetworkRuntimeSpawnController
") + BallSpawnedAtRuntime("SpacesNetworkBool"));
            // This helper returns the names of all components of one type, sorted, so the
            // comparisons do not depend on scene order.
            string[] Names<T>() where T : Component => Object.FindObjectsOfType<T>().Select(c => c.name).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "SYNCER - crate" }, Names<SpacesNetworkComponentSyncFusion>());
            Assert.Equal(new[] { "EVENT-SYNCER - bell" }, Names<SpacesNetworkEventSyncFusion>());
            Assert.Equal(new[] { "FSM-SYNCER - door - DoorFSM" }, Names<PlayMakerFsmSyncFusion>());
            // Two syncers: one holds 64 states and the other takes the 65th.
            Assert.Equal(2, Object.FindObjectsOfType<SpacesNetworkActiveStateSyncFusion>().Length);
            // Only the spawned ball is active; the prefab under the inactive prefabs root is not.
            var ball = Object.FindObjectsOfType<SpacesNetworkSpawnable>().Single(b => b.gameObject.activeInHierarchy);
            Assert.Equal(new[] { "Spawnable-SYNCER - " + ball.name }, Names<SpacesNetworkSpawnableSyncFusion>());
            // The lamp's syncer at the room's start, the spawned ball's through its spawnable syncer.
            Assert.Equal(2, Object.FindObjectsOfType<SpacesNetworkVariableSyncFusion>().Length);

            var lamp = GameObject.Find("lamp").GetComponent<SpacesNetworkIdentity>();
            // A null identity is reported before anything else is checked.
            Find<SpacesNetworkComponentSyncSpawner>().SpawnStuffDuringRuntime(null);
            Assert.Equal("Error: Identity is null!", Logs.Last());
            // The lamp has no transform component to sync, so the component spawner reports a
            // missing component.
            Find<SpacesNetworkComponentSyncSpawner>().SpawnStuffDuringRuntime(lamp);
            Assert.Equal("Error: Component is null!", Logs.Last());
            // The lamp has no FSM either, so the FSM spawner reports the same error.
            Find<PlayMakerFSMSyncSpawner>().SpawnStuffDuringRuntime(lamp);
            Assert.Equal("Error: Component is null!", Logs.Last());
        }

        /// <summary>
        /// Sixty-four states fill the room's syncer, so the ball's state gets a syncer of its own.
        /// Despawning the ball should remove both its spawnable syncer and that now-empty syncer.
        /// </summary>
        [Fact] // the room's syncer is full, so the spawned ball's active state gets a syncer of its own
        public void DespawningASpawnedObjectDespawnsTheActiveStateSyncerLeftEmpty()
        {
            string states = string.Concat(Enumerable.Range(0, 64).Select(i => $"new state{i} SpacesNetworkActiveState\nset state{i}.SpacesNetworkActiveState.netId {i + 100}\n"));
            Run(Room(states + @"
new syncers SpacesNetworkActiveStateSyncSpawner SpacesNetworkSpawnableSyncSpawner
new prefabs/activeSync NetworkObject SpacesNetworkActiveStateSyncFusion
new prefabs/spawnableSync NetworkObject SpacesNetworkSpawnableSyncFusion
set syncers.SpacesNetworkActiveStateSyncSpawner.spacesNetworkActiveStateSyncPrefab prefabs/activeSync
set syncers.SpacesNetworkSpawnableSyncSpawner.spacesNetworkSpawnableSyncPrefab prefabs/spawnableSync
new spawnControl SpacesNetworkRuntimeSpawnController
") + BallSpawnedAtRuntime("SpacesNetworkActiveState"));
            Assert.Equal(2, Object.FindObjectsOfType<SpacesNetworkActiveStateSyncFusion>().Length);
            var ball = Object.FindObjectsOfType<SpacesNetworkIdentity>().Single(b => b.gameObject.activeInHierarchy && b.GetComponent<SpacesNetworkSpawnable>() != null);
            Find<SpacesNetworkRuntimeSpawnController>().DespawnSpacesNetworkSpawnable(ball);
            // Two frames let the despawn complete.
            Engine.Step(2);
            Assert.Empty(Object.FindObjectsOfType<SpacesNetworkSpawnableSyncFusion>());
            // The one remaining syncer still holds the room's 64 states.
            Assert.Equal(64, Object.FindObjectsOfType<SpacesNetworkActiveStateSyncFusion>().Single().ActiveStatesDictionary.Count);
        }

        /// <summary>A ball prefab with the given networked component, listed in the room's spawn controller and spawned once.</summary>
        private static string BallSpawnedAtRuntime(string component) => @"
new prefabs/ball SpacesNetworkIdentity SpacesNetworkSpawnable " + component + @"
set prefabs/ball.SpacesNetworkSpawnable.spawnableIdString 6f1c1b1e-1111-4222-8333-944455556666
asset table SpacesNetworkPrefabTable
set table.spacesNetworkSpawnables prefabs/ball
set spawnControl.SpacesNetworkRuntimeSpawnController.prefabTable table
new ballSpawner SpacesNetworkRuntimeSpawner
set ballSpawner.SpacesNetworkRuntimeSpawner.prefab prefabs/ball
step
call ballSpawner.SpacesNetworkRuntimeSpawner.Spawn 1
step 2
";
    }
}
