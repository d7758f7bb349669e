/*
 * Carries one player's identity and loadout as a DarkRift message: a string id, a name, five
 * ushort codes and a vehicle colour, after whatever the NetworkObject base writes. Serialize and
 * Deserialize must handle the fields in exactly the same order, because the reader has no field
 * tags and reads each value by position. The parameterless constructor lets a reader create an
 * empty instance that Deserialize then fills.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;
using System;

namespace OverShootGeneralPlugin.GameObjects
{
    public class PlayerIdentifyEvent : NetworkObject
    {

        #region Variables
            public String PlayfaId { get; set; }
            public String Name { get; set; }
            public ushort Level { get; set; }
            public ushort Character { get; set; }
            public ushort VehicleCode { get; set; }
            public ushort PrimaryWeapon { get; set; }
            public ushort SecondaryWeapon { get; set; }
            public ColorNetwork VehicleColor { get; set; }
            

        #endregion

        #region Constructors
            public PlayerIdentifyEvent() { }

            public PlayerIdentifyEvent(ushort ID, String playfabId, String name, ushort level, ushort character, ushort vehicle, ushort firstWeapon, ushort secondWeapon, ColorNetwork vehicleColor): base(ID)
            {
                this.PlayfaId = playfabId;
                this.Name = name;
                this.Level = level;
                this.Character = character;
                this.VehicleCode = vehicle;
                this.PrimaryWeapon = firstWeapon;
                this.SecondaryWeapon = secondWeapon;
                this.VehicleColor = vehicleColor;
            }


        #endregion

        #region Methods

            /// <summary>
            /// Reads the base data first so the stream position lines up with what Serialize wrote
            /// after its own base call.
            /// </summary>
            public override void Deserialize(DeserializeEvent e)
            {
                base.Deserialize(e);

                this.PlayfaId = e.Reader.ReadString();
                this.Name = e.Reader.ReadString();
                this.Level = e.Reader.ReadUInt16();
                this.Character = e.Reader.ReadUInt16();
                this.VehicleCode = e.Reader.ReadUInt16();
                this.PrimaryWeapon = e.Reader.ReadUInt16();
                this.SecondaryWeapon = e.Reader.ReadUInt16();
                // The colour is read as three floats, so whatever Write<ColorNetwork> emits must
                // be exactly three floats. C# evaluates the constructor arguments left to right,
                // so the first float read becomes the first argument.
                this.VehicleColor = new ColorNetwork(e.Reader.ReadSingle(), e.Reader.ReadSingle(), e.Reader.ReadSingle());
            }

            /// <summary>
            /// Each Write call must stay in step with a read in Deserialize. Adding or moving a
            /// field here without the same change there shifts every later value.
            /// </summary>
            public override void Serialize(SerializeEvent e)
            {
                base.Serialize(e);

                e.Writer.Write(this.PlayfaId);
                e.Writer.Write(this.Name);
                e.Writer.Write(this.Level);
                e.Writer.Write(this.Character);
                e.Writer.Write(this.VehicleCode);
                e.Writer.Write(this.PrimaryWeapon);
                e.Writer.Write(this.SecondaryWeapon);
                e.Writer.Write<ColorNetwork>(this.VehicleColor);
            }


        #endregion
    }
}
