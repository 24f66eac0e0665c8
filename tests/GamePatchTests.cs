using System;
using EveryonePicks;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Scripting;
using Xunit;

namespace RoundsDashLoader.Tests
{
    [Collection("Host")]
    public class GamePatchTests
    {
        private static Player NewPlayer(bool dead)
        {
            Player player = new GameObject("Player").AddComponent<Player>();
            player.data = player.gameObject.AddComponent<CharacterData>();
            player.data.dead = dead;
            return player;
        }

        [Fact]
        public void Shader_Find_repeats_give_the_first_shader()
        {
            Assert.Same(Shader.Find("Hidden/Cached"), Shader.Find("Hidden/Cached"));
        }

        [Fact]
        public void Splash_screen_is_finished_at_once()
        {
            Assert.True(SplashScreen.isFinished);
        }

        [Fact]
        public void Intro_is_skipped_once_with_its_video_and_its_Update_never_runs()
        {
            GameObject video = new GameObject("gameModeVideo");
            SkipIntro intro = new GameObject("Intro").AddComponent<SkipIntro>();
            intro.Start();
            Assert.False(intro.gameObject.activeSelf);
            Assert.False(video.activeSelf);
            // The overloaded == is true only for a destroyed object, not a merely inactive one, so
            // the video was destroyed.
            Assert.True(video == null);

            intro.gameObject.SetActive(true);
            intro.Update();
            Assert.True(intro.gameObject.activeSelf);
            Assert.Equal(0, intro.framesPlayed);
        }

        [Fact]
        public void GC_is_paused_in_combat_and_released_out_of_it()
        {
            GM_ArmsRace gameMode = new GameObject("GameMode").AddComponent<GM_ArmsRace>();
            CardChoice cardChoice = gameMode.gameObject.AddComponent<CardChoice>();
            Action[] starts = { gameMode.StartGame, gameMode.DoStartGame };
            Action[] ends = { gameMode.PointOver, gameMode.RoundOver, gameMode.GameOver, cardChoice.StartPick, cardChoice.RPCA_DonePicking };
            for (int i = 0; i < ends.Length; i++)
            {
                // i % 2 alternates StartGame and DoStartGame across i = 0 to 4, pairing each of
                // the five end hooks with a start.
                starts[i % 2]();
                Assert.Equal(GarbageCollector.Mode.Disabled, GarbageCollector.GCMode);
                ends[i]();
                Assert.Equal(GarbageCollector.Mode.Enabled, GarbageCollector.GCMode);
            }
        }

        [Fact]
        public void Collisions_without_contacts_or_photonView_are_dropped()
        {
            NetworkPhysicsObject body = new GameObject("Body").AddComponent<NetworkPhysicsObject>();
            // Without a photonView, the call is dropped even though there is a contact.
            body.OnCollisionEnter2D(new Collision2D { contacts = new ContactPoint2D[1] });
            Assert.Null(body.lastContact);

            body.photonView = body.gameObject.AddComponent<PhotonView>();
            body.OnCollisionEnter2D(new Collision2D());
            Assert.Null(body.lastContact);

            body.OnCollisionEnter2D(new Collision2D { contacts = new ContactPoint2D[1] });
            Assert.NotNull(body.lastContact);
        }

        [Fact]
        public void FullReset_is_skipped_for_a_player_without_data()
        {
            new GameObject("Player").AddComponent<Player>().FullReset();

            Player player = NewPlayer(true);
            player.FullReset();
            Assert.False(player.data.dead);
        }

        [Fact]
        public void ModdingUtils_reset_runs_for_a_live_player_and_is_skipped_for_a_destroyed_one()
        {
            Player live = NewPlayer(true);
            live.gameObject.SetActive(false);
            live.FullReset();
            // ModdingUtils' prefix reactivates the object.
            Assert.True(live.gameObject.activeSelf);

            Player destroyed = NewPlayer(true);
            UnityEngine.Object.Destroy(destroyed.gameObject);
            destroyed.FullReset();
            // SetActive would throw on the destroyed object, and dead staying true shows the
            // original reset was skipped as well.
            Assert.True(destroyed.data.dead);
        }

        [Fact]
        public void PickBoard_gap_follows_the_screen_width()
        {
            foreach (int width in new[] { 1000, 1920 })
            {
                Screen.width = width;
                Assert.StartsWith($"[GUI.Label ({width - 48 - 18}, 12, 48x48)] Pick 1", Host.Capture(new PickBoard().Draw));
            }
        }
    }
}
