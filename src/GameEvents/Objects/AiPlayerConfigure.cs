/*
 * Describes one AI racer for a race start: its identity, start slot, loadout, colour and
 * difficulty, plus flags kept on the server. Serialize writes PlayerId, StartPosition, Character,
 * Vehicle, both weapons, Color, DifficultLevel, FakeCharacter and FakeName, in that order.
 * Finished, IsFake and Colocation are plain fields that are never written to the wire. The weapon
 * pickers return a random code without storing it.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;
using System;

namespace OverShootGeneralPlugin.GameEvents.Objects
{
    public class AiPlayerConfigure : IDarkRiftSerializable
    {
        public UInt16 PlayerId
        {
            get;
            set;
        }
        public UInt16 StartPosition
        {
            get;
            set;
        }

        public UInt16 Character
        {
            get;
            set;
        }
        public UInt16 Vehicle
        {
            get;
            set;
        }
        public UInt16 PrimaryWeapon
        {
            get;
            set;
        }
        public UInt16 SecondaryWeapon
        {
            get;
            set;
        }
        public ColorNetwork Color
        {
            get;
            set;
        }
        public Byte DifficultLevel
        {
            get;
            set;
        }

        public bool Finished = false;
        public bool IsFake = false;
        /// <summary>
        /// Starts at MAX_PLAYERS_PER_RACE, which is 6.
        /// </summary>
        public UInt16 Colocation = GameConstants.MAX_PLAYERS_PER_RACE;

        public UInt16 FakeCharacter { get; set; }
        public string FakeName { get; set; }

        public AiPlayerConfigure()
        {
        }
        public void Deserialize(DeserializeEvent e)
        {
            PlayerId = e.Reader.ReadUInt16();
            StartPosition = e.Reader.ReadUInt16();
        }

        public void Serialize(SerializeEvent e)
        {
            e.Writer.Write(PlayerId);
            e.Writer.Write(StartPosition);
            e.Writer.Write(Character);
            e.Writer.Write(Vehicle);
            e.Writer.Write(PrimaryWeapon);
            e.Writer.Write(SecondaryWeapon);
            e.Writer.Write(Color);
            // Written as a single byte.
            e.Writer.Write(DifficultLevel);
            e.Writer.Write(FakeCharacter);
            e.Writer.Write(FakeName);
        }

        /// <summary>
        /// Draws a code from 0 to 4, because Random.Next excludes LAST_WEAPON_CODE, and draws again
        /// while the result equals SecondaryWeapon. For example, with SecondaryWeapon 2, a draw of
        /// 2 is rejected and a following draw of 4 is returned. If SecondaryWeapon is outside 0–4,
        /// the first draw always stands.
        /// </summary>
        public UInt16 SelectPrimaryWeapon()
        {
            UInt16 newPrimaryWeapon = (UInt16)new Random().Next(0, GameConstants.LAST_WEAPON_CODE);

            while (newPrimaryWeapon == SecondaryWeapon)
                newPrimaryWeapon = (UInt16)new Random().Next(0, GameConstants.LAST_WEAPON_CODE);

            return newPrimaryWeapon;
        }

        /// <summary>
        /// Mirrors SelectPrimaryWeapon but avoids PrimaryWeapon; the caller must assign the result.
        /// </summary>
        public UInt16 SelectSecondaryWeapon()
        {
            UInt16 newSecondaryWeapon = (UInt16)new Random().Next(0, GameConstants.LAST_WEAPON_CODE);

            while (newSecondaryWeapon == PrimaryWeapon)
                newSecondaryWeapon = (UInt16)new Random().Next(0, GameConstants.LAST_WEAPON_CODE);

            return newSecondaryWeapon;
        }
    }
}
