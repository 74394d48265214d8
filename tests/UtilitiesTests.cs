/*
 * Checks the plug-in's extension helpers: ToVBExpression, which renders values as VB expression
 * text, and ToBinary/FromBinary, the round trip behind the Base64 argument text that
 * InvokeSAPMethod stores.
 */
using System;
using System.Collections.Generic;
using SAPInterface;
using UBIK.Interface.Module.SAP;
using Xunit;

namespace UBIK.Interface.Module.SAP.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void ToVBExpressionRendersNothingStringsObjectsAndArrays()
        {
            Assert.Equal("nothing", ((object)null).ToVBExpression());
            // A string is taken as an expression already and is kept as it stands, quotes
            // included.
            Assert.Equal("\"1000\"", "\"1000\"".ToVBExpression());
            // Description is null here, and the expected text leaves it out of the With list.
            Assert.Equal("New SAPInterface.Equipment With { .Number = UBIKObject.Name }",
                new Equipment { Number = "UBIKObject.Name" }.ToVBExpression());
            // An object array whose elements are strings is expected to render as a String array.
            Assert.Equal("New System.String () { \"4711\", UBIKObject.Name }",
                new object[] { "\"4711\"", "UBIKObject.Name" }.ToVBExpression());
            Assert.StartsWith("New System.Int32 () { ", new[] { 4711 }.ToVBExpression());
        }

        [Fact]
        public void StoredArgumentsReadBackAsInvokeSAPMethodReadsThem()
        {
            // The arguments come from the "M" template, as in Program.Invoke, so they carry the
            // Type that the reader expects.
            Dictionary<string, SAPArgumentItem> arguments = new EquipmentModule().MChangeEquipment();
            arguments["Equipment"].Value = new Equipment { Number = "UBIKObject.Name", Description = "\"Pump\"" };

            string stored = Convert.ToBase64String(arguments.ToBinary());
            var read = Convert.FromBase64String(stored).FromBinary() as Dictionary<string, SAPArgumentItem>;

            Assert.Equal(typeof(Equipment), read["Equipment"].Type);
            Equipment equipment = (Equipment)read["Equipment"].Value;
            Assert.Equal("UBIKObject.Name", equipment.Number);
            Assert.Equal("\"Pump\"", equipment.Description);
        }
    }
}
