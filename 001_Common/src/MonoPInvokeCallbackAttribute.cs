/*
 *  See https://developer.xamarin.com/api/type/ObjCRuntime.MonoPInvokeCallbackAttribute/
 *
 *  Mono's "Ahead of Time" or AoT compiler compiles all C# code to native code ahead of time instead of JITing during execution. Because 
 *  all code must be known ahead of time, all methods whose addresses are taken and that cross the Mono / native boundary need to be 
 *  decorated with these attributes.
 *  
 *  This attribute is required in certain situations, both when the managed code crosses into a native library,
 *  and when a delegate is passed to a native function.
 *  
 *  At runtime with the x86 Mono JITter enabled this attribute is entirely ignored.
 */

using System;

/// <summary>
/// Only the delegate type is stored. AllowMultiple lets one method be marked for several delegate
/// types when it is handed to native code as a callback.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public class MonoPInvokeCallbackAttribute : Attribute {
    private Type _t;
    public Type Type => _t;

    public MonoPInvokeCallbackAttribute(Type Type) {
        this._t = Type;
    }
}
