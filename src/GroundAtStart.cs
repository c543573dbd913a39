/*
 * Runs Ground.Setup once when the game starts, then destroys itself.
 */
using UnityEngine;
namespace FarGround
{
	[KSPAddon(KSPAddon.Startup.Instantly, true)]
	public sealed class GroundAtStart : MonoBehaviour
	{
		private void Awake()
		{
			Ground.Setup();
			Destroy(gameObject);
		}
	}
}
