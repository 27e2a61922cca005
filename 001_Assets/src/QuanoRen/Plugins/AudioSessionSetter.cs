/*
 * A static audio-session setter whose method ignores its category argument.
 */
using UnityEngine;

namespace QuanoRen.Plugins
{
	public static class AudioSessionSetter
	{
		public static void SetAudioSession(AudioSessionCategory category)
		{
		}
	}
}
