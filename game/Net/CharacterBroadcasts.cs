/*
 * Plain message structs for character selection. The four types marked IBroadcast can be sent as
 * broadcasts, while CharacterSummary travels only inside CharacterListBroadcast. The generated
 * readers and writers carry each field in a fixed order.
 */
using System.Runtime.CompilerServices;
using FishNet.Broadcast;
using Prinodex.Core;
using UnityEngine;

namespace Prinodex.Net
{
    public struct HelloBroadcast : IBroadcast
    {
        public string Key;
        public string Version;
    }

    public struct CreateCharacterBroadcast : IBroadcast
    {
        public string Name;
        public CharacterLook Look;
    }

    public struct DeleteCharacterBroadcast : IBroadcast
    {
        public int Id;
    }

    public struct PlayCharacterBroadcast : IBroadcast
    {
        public int Id;
    }

    public struct CharacterSummary
    {
        public int Id;
        public string Name;
        public CharacterLook Look;
        /// <summary>
        /// HasPlace and Place always travel together, whatever the flag's value.
        /// </summary>
        public bool HasPlace;
        public Vector3 Place;
    }

    /// <summary>
    /// The signed-in player's characters, with the server's limit, its name and any error.
    /// </summary>
    public struct CharacterListBroadcast : IBroadcast
    {
        public CharacterSummary[] Characters;
        public int Max;
        public string ServerName;
        public string Error;
        public int Created;
        public bool Refused;
    }
}
