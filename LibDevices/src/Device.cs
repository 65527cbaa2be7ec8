/*
 * Plain property classes mirror a nested JSON chip description: Peripherals holds Peripheral
 * entries, each with Bank entries carrying Field, Parameters and Category, while Configurations
 * lists Interface entries whose Configuration items link a DBANK and its ReadRegister. Addresses,
 * sizes, masks and values stay as strings, not parsed numbers. Warning CS8618 is silenced so
 * non-nullable properties need no initializer, and any member absent from the JSON stays null
 * after deserialization.
 */
using System;
using System.Collections.Generic;

namespace LibDevices {
#pragma warning disable CS8618

    public class Bank
    {
        public Field Field {get;set;}
        public string Name {get;set;}
        public string Interface {get;set;}
        public Parameters Parameters {get;set;}
        public Category[] Category {get;set;}
    }

    public class Category
    {
        public string Name {get;set;}
        /// <summary>
        /// Typed as object so any JSON shape fits; System.Text.Json fills it with a JsonElement
        /// rather than a typed class.
        /// </summary>
        public object Field {get;set;}
    }

    public class Configuration
    {
        public string Number {get;set;}
        public DBANK DBANK {get;set;}
        public Parameters Parameters {get;set;}
        public string Organization {get;set;}
        public Bank Bank {get;set;}
        public string Allignement {get;set;}
    }

    public class Configurations
    {
        public List<Interface> Interface {get;set;}
    }

    public  class DBANK
    {
        public string Reference {get;set;}
        public ReadRegister ReadRegister {get;set;}
    }

    /// <summary>
    /// One chip description from chips/*.json; DeviceMgr keys the chips by DeviceID.
    /// </summary>
    public class Device
    {
        /// <summary>
        /// DeviceMgr uses this as the key; a missing value deserializes as 0, while a negative or
        /// oversize number makes System.Text.Json throw.
        /// </summary>
        public uint DeviceID {get;set;}
    }

    public class Field
    {
        public Parameters Parameters {get;set;}
    }

    public class FlashSize
    {
        public string Address {get;set;}
        public string Default {get;set;}
    }

    public class Interface
    {
        public string Name {get;set;}
        public List<Configuration> Configuration {get;set;}
    }

    public class Parameters
    {
        public string Address {get;set;}
        public string Name {get;set;}
        public string Size {get;set;}
        public string Occurence {get;set;}
    }

    public class Peripheral
    {
        public string Name {get;set;}
        public string Type {get;set;}
        public string ErasedValue {get;set;}
        public string Access {get;set;}
        public Configuration Configuration {get;set;}
        public string Description {get;set;}
        public FlashSize FlashSize {get;set;}
        public Bank[] Bank {get;set;}
    }

    public class Peripherals
    {
        public Peripheral[] Peripheral {get;set;}
    }



    public class ReadRegister
    {
        public string Address {get;set;}
        public string Mask {get;set;}
        public string Value {get;set;}
    }


    public class Root
    {
        public Device Device {get;set;}
    }
#pragma warning restore CS8618
}
