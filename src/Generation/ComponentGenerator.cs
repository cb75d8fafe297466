/*
 * Rebuilds a Grasshopper script component's input and output parameters from a code-generation
 * result, writes generated source into the component, and reports compile errors. Most access to
 * component internals goes through reflection: members such as ScriptSource, ScriptCode, TypeHint
 * and PersistentData are looked up by name, and a missing member makes the step return quietly or
 * report a failure value. SyncComponentParameters is the main path: it drops parameters no longer
 * listed, swaps mismatched ones for typed parameters on the UnifiedPlanariaComponent, adds missing
 * ones, and then applies type hints or default values. InjectCodeAndUpdateParameters and
 * UpdateComponentCode write code. CheckCompilationErrors first tries a compile of the internal
 * script component and otherwise reads error messages. Most methods catch every exception and
 * return a neutral value, so a failure shows up only as an effect that did not happen.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using Grasshopper.GUI;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using GrasshopperAI.Resources;
using GrasshopperAI.Services;

namespace GrasshopperAI.Generation
{
    /// <summary>
    /// Component generator for Grasshopper C# components
    /// </summary>
    public static class ComponentGenerator
    {
        #region Parameter Helper Methods
        
        /// <summary>
        /// Maps an access string to GH_ParamAccess without regard to case; null, blank, "item" and
        /// any text it does not recognise all give item. For example, "List" gives list and "trees"
        /// gives item.
        /// </summary>
        private static GH_ParamAccess ParseAccess(string access)
        {
            if (string.IsNullOrWhiteSpace(access))
                return GH_ParamAccess.item;
            
            switch (access.ToLowerInvariant())
            {
                case "list":
                    return GH_ParamAccess.list;
                case "tree":
                    return GH_ParamAccess.tree;
                case "item":
                default:
                    return GH_ParamAccess.item;
            }
        }
        
        internal static readonly Guid CSharpScriptGuid = new Guid("a9a8ebd2-fff5-4c44-a8f5-739736d129ba");
        
        /// <summary>
        /// Looks up a type name for the parameter by its Name, or by its NickName when needed. It
        /// then asks the Grasshopper type hint server for the hint with that name and assigns it to
        /// the parameter's TypeHint property. If there is no TypeHint property, no hint server type
        /// or FindHintByName(string) method, or no matching hint, the parameter is left unchanged.
        /// </summary>
        private static void SetParameterTypeHint(IGH_Param param, string paramName, string paramNickName, Dictionary<string, string> parameterTypes)
        {
            if (parameterTypes == null || param == null) return;
            
            string typeName = null;
            
            // NickName is tried only when Name is empty or is not a key. If Name is a key whose
            // value is empty, TryGetValue succeeds, so NickName is not tried and the empty-name
            // check below returns.
            if (string.IsNullOrEmpty(paramName) || !parameterTypes.TryGetValue(paramName, out typeName))
            {
                if (!string.IsNullOrEmpty(paramNickName))
                {
                    parameterTypes.TryGetValue(paramNickName, out typeName);
                }
            }
            
            if (string.IsNullOrEmpty(typeName)) return;
            
            try
            {
                var typeHintProp = param.GetType().GetProperty("TypeHint");
                if (typeHintProp == null) return;
                
                // Type.GetType takes an assembly-qualified name and returns null, rather than
                // throwing, when the type cannot be resolved, so the method just returns.
                var hintServerType = Type.GetType("Grasshopper.Kernel.Parameters.Hints.GH_TypeHintServer, Grasshopper");
                if (hintServerType == null) return;
                
                var findHintMethod = hintServerType.GetMethod("FindHintByName", new[] { typeof(string) });
                if (findHintMethod == null) return;
                
                // FindHintByName is static, so it is invoked with a null target.
                object hint = findHintMethod.Invoke(null, new object[] { typeName });
                if (hint != null)
                {
                    typeHintProp.SetValue(param, hint);
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// For each input, finds a type name by Name and then by NickName. It passes
        /// SetParameterTypeHint a one-entry dictionary keyed by the Name, so the Name lookup there
        /// succeeds whichever key matched here. For example, input "Count" with NickName "n" and
        /// the map {"n": "int"} is passed {"Count": "int"}.
        /// </summary>
        public static void UpdateParameterTypeHints(IGH_Component component, Dictionary<string, string> parameterTypes)
        {
            if (component == null || parameterTypes == null) return;
            
            try
            {
                foreach (var param in component.Params.Input)
                {
                    string typeName;
                    // A null Name or NickName makes Dictionary.TryGetValue throw
                    // ArgumentNullException; the outer catch then ends the loop, and the remaining
                    // inputs get no hints.
                    if (parameterTypes.TryGetValue(param.Name, out typeName) ||
                        parameterTypes.TryGetValue(param.NickName, out typeName))
                    {
                        SetParameterTypeHint(param, param.Name, param.NickName, 
                            new Dictionary<string, string> { { param.Name, typeName } });
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// 設置參數的默認值
        /// 使用多種方法確保兼容性
        /// </summary>
        /// <param name="param">参数对象</param>
        /// <param name="paramName">参数名称</param>
        /// <param name="aiDefaultValue">AI 提供的默认值（可选）</param>
        /// <param name="paramType">参数类型字符串（可选，用于辅助判断）</param>
        private static void SetParameterDefaultValue(IGH_Param param, string paramName, object aiDefaultValue = null, string paramType = null)
        {
            // Picks a value in two stages: first the supplied default converted by
            // ConvertAIDefaultValue, then, if that gives null, a value chosen from the parameter's
            // type name. It stores the value as persistent data, or as volatile data if that
            // fails. A parameter whose type name matches none of the checks below, such as a curve
            // or text parameter, is left untouched.
            if (param == null) return;
            
            try
            {
                // The runtime class name is the fallback type name. When the parameter has a
                // TypeHint, the hint's class name takes its place in every check below.
                string paramClassName = param.GetType().Name;
                string typeHintName = null;
                
                // 尝试获取 TypeHint.Name
                var typeHintProp = param.GetType().GetProperty("TypeHint");
                if (typeHintProp != null)
                {
                    var hint = typeHintProp.GetValue(param);
                    if (hint != null)
                    {
                        // This is the hint object's runtime class name, not a display name, so the
                        // later Contains checks compare against class names.
                        typeHintName = hint.GetType().Name;
                    }
                }
                
                object value = null;
                
                // 优先级 1: 使用 AI 提供的默认值（如果存在且有效）
                if (aiDefaultValue != null)
                {
                    // The class name is passed on so that ConvertAIDefaultValue can still infer a
                    // numeric or boolean type when paramType is missing or not one of its own
                    // cases.
                    value = ConvertAIDefaultValue(aiDefaultValue, paramType, typeHintName ?? paramClassName);
                }
                
                // 优先级 2: 如果没有 AI 默认值或转换失败，使用类型推断
                if (value == null)
                {
                    // The checks are substring tests run in order, so the first match wins. For
                    // example, "Param_Integer" reaches the integer branch before "Number" is
                    // tested, and "Param_Interval2D" contains "Interval", so it gets Interval(0,
                    // 1).
                    string typeToCheck = typeHintName ?? paramClassName;
                    
                    // 数值类型 - 优先使用合理的默认值
                    if (typeToCheck.Contains("Integer") || typeToCheck == "Param_Integer")
                    {
                        // The integer and double defaults depend on the parameter name, e.g. an
                        // integer named "index" gets 0 and a number named "radius" gets 5.0.
                        value = GetReasonableIntegerDefault(paramName);
                    }
                    else if (typeToCheck.Contains("Double") || typeToCheck.Contains("Number") || typeToCheck == "Param_Number")
                    {
                        value = GetReasonableDoubleDefault(paramName);
                    }
                    // 其他基本类型
                    else if (typeToCheck.Contains("Boolean") || typeToCheck == "Param_Boolean")
                    {
                        value = false;
                    }
                    // 几何类型（直接使用原始类型，不依赖 Goo 包装器）
                    else if (typeToCheck.Contains("Point") || typeToCheck == "Param_Point")
                    {
                        value = new Rhino.Geometry.Point3d(0, 0, 0);
                    }
                    else if (typeToCheck.Contains("Vector") || typeToCheck == "Param_Vector")
                    {
                        value = GetReasonableVectorDefault(paramName);
                    }
                    else if (typeToCheck.Contains("Plane") || typeToCheck == "Param_Plane")
                    {
                        value = Rhino.Geometry.Plane.WorldXY;
                    }
                    else if (typeToCheck.Contains("Line") || typeToCheck == "Param_Line")
                    {
                        value = new Rhino.Geometry.Line(new Rhino.Geometry.Point3d(0, 0, 0), new Rhino.Geometry.Point3d(0, 0, 1));
                    }
                    else if (typeToCheck.Contains("Interval") || typeToCheck == "Param_Interval")
                    {
                        value = new Rhino.Geometry.Interval(0, 1);
                    }
                    else if (typeToCheck.Contains("Circle") || typeToCheck == "Param_Circle")
                    {
                        value = new Rhino.Geometry.Circle(Rhino.Geometry.Plane.WorldXY, 5);
                    }
                    // 颜色类型
                    else if (typeToCheck.Contains("Colour") || typeToCheck.Contains("Color") || typeToCheck == "Param_Colour")
                    {
                        value = System.Drawing.Color.Gray;
                    }
                    else
                    {
                        // Type names that match no branch end the method here, so nothing is
                        // written to the parameter.
                        return; // 不支持的类型
                    }
                }
                
                if (value != null)
                {
                    // 方法1：尝试直接访问 PersistentData 并插入值
                    bool success = TrySetPersistentData(param, value);
                    
                    // 方法2：如果方法1失败，尝试使用 AddVolatileData
                    if (!success)
                    {
                        // Only a public AddVolatileData(GH_Path, int, object) overload with
                        // exactly this signature is used; if there is none, nothing is stored.
                        var addVolatileMethod = param.GetType().GetMethod("AddVolatileData", 
                            BindingFlags.Public | BindingFlags.Instance,
                            null,
                            new Type[] { typeof(GH_Path), typeof(int), typeof(object) },
                            null);
                        
                        if (addVolatileMethod != null)
                        {
                            // The value is placed in branch {0} at item index 0.
                            var path = new GH_Path(0);
                            addVolatileMethod.Invoke(param, new object[] { path, 0, value });
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// 嘗試直接設置 PersistentData
        /// 優先使用反射調用 Append 方法，以支持自定義參數（如 Param_GenericObject）
        /// </summary>
        private static bool TrySetPersistentData(IGH_Param param, object value)
        {
            // Returns true only after an Append call has succeeded. The attempts run in this
            // order: an Append taking the exact goo class, then any one-argument Append whose
            // parameter type accepts that goo, then an Append taking the raw value's own type.
            // Clear runs only just before an Append is invoked, so when no Append is found the
            // existing persistent data stays as it was.
            try
            {
                // 獲取 PersistentData 屬性
                var persistentDataProp = param.GetType().GetProperty("PersistentData", 
                    BindingFlags.Public | BindingFlags.Instance);
                
                if (persistentDataProp == null) return false;
                
                var persistentData = persistentDataProp.GetValue(param);
                if (persistentData == null) return false;
                
                // 清空 PersistentData
                var clearMethod = persistentData.GetType().GetMethod("Clear", 
                    BindingFlags.Public | BindingFlags.Instance);
                
                // 将值包装为 Goo 对象（如果需要）
                IGH_Goo goo = WrapValueAsGoo(value);
                
                // 尝试使用 Append 方法（支持 IGH_Goo）
                if (goo != null)
                {
                    var gooType = goo.GetType();
                    // Exact-signature lookup for the concrete goo class, e.g. Append(GH_Number).
                    var appendGooMethod = persistentData.GetType().GetMethod("Append", 
                        BindingFlags.Public | BindingFlags.Instance,
                        null,
                        new Type[] { gooType },
                        null);
                    
                    if (appendGooMethod != null)
                    {
                        clearMethod?.Invoke(persistentData, null);
                        appendGooMethod.Invoke(persistentData, new object[] { goo });
                        return true;
                    }
                    
                    // 尝试通过遍历所有Append方法找到兼容的
                    var allAppendMethods = persistentData.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .Where(m => m.Name == "Append" && m.GetParameters().Length == 1)
                        .ToList();
                    
                    foreach (var method in allAppendMethods)
                    {
                        var paramType = method.GetParameters()[0].ParameterType;
                        if (paramType.IsAssignableFrom(gooType))
                        {
                            try
                            {
                                // If an earlier candidate cleared the container and then threw,
                                // this candidate clears it again before appending, so only the new
                                // value remains.
                                clearMethod?.Invoke(persistentData, null);
                                method.Invoke(persistentData, new object[] { goo });
                                return true;
                            }
                            catch
                            {
                                // 继续尝试下一个方法
                            }
                        }
                    }
                }
                
                // 如果没有 Goo 包装或 Goo 方法不存在，尝试直接添加原始值
                var appendMethod = persistentData.GetType().GetMethod("Append", 
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    new Type[] { value.GetType() },
                    null);
                
                if (appendMethod != null)
                {
                    clearMethod?.Invoke(persistentData, null);
                    appendMethod.Invoke(persistentData, new object[] { value });
                    return true;
                }
                
                // False sends the caller to the volatile-data attempt.
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        /// <summary>
        /// 將原始值包裝為 Grasshopper 的 Goo 對象
        /// </summary>
        private static IGH_Goo WrapValueAsGoo(object value)
        {
            // Wraps known value types in their Grasshopper goo classes, checking them in the order
            // listed. A value that already implements IGH_Goo is returned as it is, and any other
            // value becomes a GH_String of its ToString(), e.g. a Guid becomes its text. Null
            // input or an exception gives null.
            if (value == null) return null;
            
            try
            {
                // 数值类型
                if (value is int) return new GH_Integer((int)value);
                // The long is cast to int before wrapping. Outside the int range the result
                // depends on the checked context: it either wraps around, or it throws and this
                // method returns null.
                if (value is long) return new GH_Integer((int)(long)value);
                if (value is double) return new GH_Number((double)value);
                // A float is widened to double, so it is wrapped the same way as a double.
                if (value is float) return new GH_Number((float)value);
                
                // 布尔类型
                if (value is bool) return new GH_Boolean((bool)value);
                
                // 字符串
                if (value is string) return new GH_String((string)value);
                
                // 几何类型
                if (value is Point3d) return new GH_Point((Point3d)value);
                if (value is Vector3d) return new GH_Vector((Vector3d)value);
                if (value is Plane) return new GH_Plane((Plane)value);
                if (value is Line) return new GH_Line((Line)value);
                if (value is Circle) return new GH_Circle((Circle)value);
                if (value is Arc) return new GH_Arc((Arc)value);
                if (value is Interval) return new GH_Interval((Interval)value);
                if (value is System.Drawing.Color) return new GH_Colour((System.Drawing.Color)value);
                
                // 如果已经是 Goo 类型，直接返回
                if (value is IGH_Goo) return (IGH_Goo)value;
                
                // 其他类型，包装为字符串
                return new GH_String(value.ToString());
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// 转换 AI 提供的默认值
        /// </summary>
        private static object ConvertAIDefaultValue(object aiValue, string paramType, string typeHintName)
        {
            // Converts a supplied default using the declared type string, compared in lower case.
            // A missing or unlisted type string falls through to substring tests on the type name
            // from the caller. Any conversion exception returns null, and the caller then uses its
            // name-based default.
            if (aiValue == null) return null;
            
            try
            {
                string type = paramType?.ToLower() ?? "";
                
                switch (type)
                {
                    // A double is truncated toward zero, e.g. 3.7 gives 3. A string such as "12"
                    // goes through Convert.ToInt32 and gives 12, while "abc" throws and ends in
                    // null.
                    case "int":
                        if (aiValue is int) return (int)aiValue;
                        if (aiValue is long) return (int)(long)aiValue;
                        if (aiValue is double) return (int)(double)aiValue;
                        return Convert.ToInt32(aiValue);
                        
                    case "double":
                        if (aiValue is double) return (double)aiValue;
                        if (aiValue is int) return (double)(int)aiValue;
                        if (aiValue is long) return (double)(long)aiValue;
                        return Convert.ToDouble(aiValue);
                        
                    // Convert.ToBoolean accepts "true" or "false" text and numbers, where any
                    // nonzero number is true. Other text throws and ends in null.
                    case "bool":
                        if (aiValue is bool) return (bool)aiValue;
                        return Convert.ToBoolean(aiValue);
                        
                    // Only a double[] with at least three entries gives a point, and entries after
                    // the third are ignored. Any other shape, such as a list or an object[],
                    // returns null, so the caller picks a value from the type name instead.
                    case "point3d":
                        // AI 可能返回 double[3]
                        if (aiValue is double[] pointArray && pointArray.Length >= 3)
                            return new Rhino.Geometry.Point3d(pointArray[0], pointArray[1], pointArray[2]);
                        return null;
                        
                    case "vector3d":
                        if (aiValue is double[] vectorArray && vectorArray.Length >= 3)
                            return new Rhino.Geometry.Vector3d(vectorArray[0], vectorArray[1], vectorArray[2]);
                        return null;
                        
                    // Unmatched strings and non-string values both give WorldXY, so this case does
                    // not return null.
                    case "plane":
                        // 支持字符串格式如 'WorldXY'
                        if (aiValue is string planeStr)
                        {
                            switch (planeStr.ToLower())
                            {
                                case "worldxy": return Rhino.Geometry.Plane.WorldXY;
                                case "worldzx": return Rhino.Geometry.Plane.WorldZX;
                                case "worldyz": return Rhino.Geometry.Plane.WorldYZ;
                            }
                        }
                        return Rhino.Geometry.Plane.WorldXY;
                        
                    // The bounds are kept in the given order, so [5, 1] gives an interval running
                    // from 5 down to 1.
                    case "interval":
                        // AI 可能返回 double[2]
                        if (aiValue is double[] intervalArray && intervalArray.Length >= 2)
                            return new Rhino.Geometry.Interval(intervalArray[0], intervalArray[1]);
                        return null;
                        
                    // Type strings that are not lowercase cases above, such as "integer" or
                    // "number", land here. With the name "Param_Integer", "integer" still converts
                    // through Convert.ToInt32.
                    default:
                        // 尝试根据类型名推断
                        if (typeHintName.Contains("Integer"))
                            return Convert.ToInt32(aiValue);
                        if (typeHintName.Contains("Double") || typeHintName.Contains("Number"))
                            return Convert.ToDouble(aiValue);
                        if (typeHintName.Contains("Boolean"))
                            return Convert.ToBoolean(aiValue);
                        return null; // 不确定类型时不转换
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// 獲取整數參數的合理默認值
        /// 根據參數名稱推斷：count/num -> 10, index/idx -> 0, default -> 10
        /// </summary>
        private static int GetReasonableIntegerDefault(string paramName)
        {
            // Substring tests on the lower-cased name. Names containing "index" or "idx" return 0,
            // and every other path returns 10. Order matters: "numIndex" contains "num", which is
            // tested first, so it gets 10.
            if (string.IsNullOrEmpty(paramName)) return 10;
            
            string name = paramName.ToLower();
            
            // 數量相關（count, num, number）
            if (name.Contains("count") || name.Contains("num") || name.Contains("number"))
                return 10;
            
            // 索引相關（index, idx）
            if (name.Contains("index") || name.Contains("idx"))
                return 0;
            
            // 步長/迭代相關（step, iteration）
            if (name.Contains("step") || name.Contains("iteration"))
                return 10;
            
            // 分割相關（division, segment）
            if (name.Contains("division") || name.Contains("segment"))
                return 10;
            
            // 默認使用 10（比 1 更實用）
            return 10;
        }
        
        /// <summary>
        /// 獲取浮點數參數的合理默認值
        /// 根據參數名稱推斷：scale/size -> 1.0, distance/height/width -> 10.0, default -> 1.0
        /// </summary>
        private static double GetReasonableDoubleDefault(string paramName)
        {
            // Substring tests on the lower-cased name, where the first match wins. For example,
            // "gridSize" gives 10.0, "rotationAngle" gives 45.0 and "tolerance" gives 0.01.
            // Because "rad" is a bare substring, "gradient" also matches the radius test and gets
            // 5.0.
            if (string.IsNullOrEmpty(paramName)) return 1.0;
            
            string name = paramName.ToLower();
            
            // 缩放/比例相关（scale, ratio, factor）
            if (name.Contains("scale") || name.Contains("ratio") || name.Contains("factor"))
                return 1.0;
            
            // 距離/長度相關（distance, length, height, width, depth, size）
            if (name.Contains("distance") || name.Contains("length") || 
                name.Contains("height") || name.Contains("width") || 
                name.Contains("depth") || name.Contains("size"))
                return 10.0;
            
            // 半徑相關（radius, rad）
            if (name.Contains("radius") || name.Contains("rad"))
                return 5.0;
            
            // 角度相關（angle, rotation, degree, degrees）
            if (name.Contains("angle") || name.Contains("rotation") || name.Contains("degree"))
                return 45.0;
            
            // 偏移相關（offset）
            if (name.Contains("offset"))
                return 1.0;
            
            // 容差/公差相關（tolerance, tol）
            if (name.Contains("tolerance") || name.Contains("tol"))
                return 0.01;
            
            // 默認使用 1.0（比 0.0 更實用，避免除零或無效操作）
            return 1.0;
        }
        
        /// <summary>
        /// 獲取 Vector3d 參數的合理默認值
        /// 根據參數名稱推斷方向向量
        /// </summary>
        private static Rhino.Geometry.Vector3d GetReasonableVectorDefault(string paramName)
        {
            // Single-letter tests run on the lower-cased name. A name containing x but neither y
            // nor z gets the X axis, so "extrudeDir" does too. "offsetY" gets the Y axis. "yAxis"
            // contains both x and y and matches no later test, so it ends at the Z axis. "size"
            // contains z and also gets Z.
            if (string.IsNullOrEmpty(paramName))
                return Rhino.Geometry.Vector3d.ZAxis; // 默認 Z 軸（最常用的方向）
            
            string name = paramName.ToLower();
            
            // X 方向相關
            if (name.Contains("x") && !name.Contains("y") && !name.Contains("z"))
                return Rhino.Geometry.Vector3d.XAxis;
            
            // Y 方向相關
            if (name.Contains("y") && !name.Contains("x") && !name.Contains("z"))
                return Rhino.Geometry.Vector3d.YAxis;
            
            // Z 方向相關
            if (name.Contains("z") || name.Contains("vertical") || name.Contains("up") || 
                name.Contains("normal") || name.Contains("perpendicular"))
                return Rhino.Geometry.Vector3d.ZAxis;
            
            // 水平方向（通常是 X 或 Y）
            if (name.Contains("horizontal"))
                return Rhino.Geometry.Vector3d.XAxis; // 默認 X
            
            // 方向/向量相關的通用參數，默認使用 Z 軸（最常用）
            if (name.Contains("direction") || name.Contains("vector") || name.Contains("orient"))
                return Rhino.Geometry.Vector3d.ZAxis;
            
            // 默認使用 Z 軸（大多數建築幾何操作的標準方向）
            return Rhino.Geometry.Vector3d.ZAxis;
        }
        
        /// <summary>
        /// Removes every character other than ASCII letters, digits, underscore and CJK ideographs
        /// in U+4E00–U+9FA5. It adds a leading underscore when the result starts with a digit, and
        /// returns "param" for blank input or input that is fully stripped. For example, "2nd
        /// point" becomes "_2ndpoint" and "!!!" becomes "param".
        /// </summary>
        internal static string SanitizeParameterName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "param";
            
            string sanitized = System.Text.RegularExpressions.Regex.Replace(name, @"[^a-zA-Z0-9_\u4e00-\u9fa5]", "");
            
            // Only ASCII digits survive the regex, so this check effectively tests for 0–9.
            if (sanitized.Length > 0 && char.IsDigit(sanitized[0]))
                sanitized = "_" + sanitized;
            
            if (string.IsNullOrEmpty(sanitized))
                sanitized = "param";
            
            return sanitized;
        }
        
        /// <summary>
        /// Writes the source into the component and returns a status string beginning with ✓ on
        /// success or ✗ with a reason; UpdateComponentCode tests for the ✓. The unified component
        /// takes the code through SetSourceCode. Any other component needs a public ScriptSource
        /// property whose object has a writable public ScriptCode property. Parameters are not
        /// changed here.
        /// </summary>
        public static string InjectCodeAndUpdateParameters(IGH_Component component, string sourceCode)
        {
            try
            {
                // Unified handling: if UnifiedPlanariaComponent, use SetSourceCode() method
                var unified = component as GrasshopperAI.Dev.UnifiedPlanariaComponent;
                // The cast uses the component's type, so subclasses of UnifiedPlanariaComponent
                // also take this branch.
                if (unified != null)
                {
                    unified.SetSourceCode(sourceCode);
                    
                    return $"✓ 代碼注入成功 ({sourceCode.Length} 字符)";
                }
                
                // Fallback: normal ScriptComponentFromCode handling
                var scriptSourceProp = component.GetType().GetProperty("ScriptSource", 
                    BindingFlags.Public | BindingFlags.Instance);
                
                if (scriptSourceProp == null)
                {
                    return "✗ 錯誤: 找不到 ScriptSource 屬性";
                }

                var scriptSource = scriptSourceProp.GetValue(component);
                if (scriptSource == null)
                {
                    return "✗ 錯誤: ScriptSource 為 null";
                }

                var scriptCodeProp = scriptSource.GetType().GetProperty("ScriptCode", 
                    BindingFlags.Public | BindingFlags.Instance);
                
                // Checking CanWrite first reports a read-only property as an error string instead
                // of letting SetValue throw.
                if (scriptCodeProp == null || !scriptCodeProp.CanWrite)
                {
                    return "✗ 錯誤: 無法寫入 ScriptCode 屬性";
                }

                scriptCodeProp.SetValue(scriptSource, sourceCode);

                return $"✓ 代碼注入成功 ({sourceCode.Length} 字符)";
            }
            catch (Exception ex)
            {
                return $"✗ 注入失敗: {ex.Message}";
            }
        }
        
        /// <summary>
        /// Remove "Obsolete" marker from component
        /// </summary>
        internal static void RemoveObsoleteMarker(IGH_Component component)
        {
            // Tries up to three reflective routes. If a ToggleObsolete method exists, it is called
            // with false and the other routes are skipped. Otherwise the Exposure property and an
            // m_obsolete field are each set when they exist. Looking up ToggleObsolete by name
            // alone throws AmbiguousMatchException if it has overloads; the catch absorbs that and
            // nothing is changed.
            try
            {
                var componentType = component.GetType();
                
                // Method 1: Use ToggleObsolete method (most reliable)
                var toggleObsoleteMethod = componentType.GetMethod("ToggleObsolete", 
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                
                if (toggleObsoleteMethod != null)
                {
                    toggleObsoleteMethod.Invoke(component, new object[] { false });
                    return;
                }
                
                // Method 2: Directly set Exposure property
                var exposureProperty = componentType.GetProperty("Exposure", 
                    BindingFlags.Public | BindingFlags.Instance);
                
                // Exposure is set only when the property exists and has a setter; the field route
                // below runs either way.
                if (exposureProperty != null && exposureProperty.CanWrite)
                {
                    exposureProperty.SetValue(component, (GH_Exposure)1);
                }
                
                // Method 3: Try clearing m_obsolete field (fallback)
                var obsoleteField = componentType.GetField("m_obsolete", 
                    BindingFlags.NonPublic | BindingFlags.Instance);
                
                if (obsoleteField != null)
                {
                    obsoleteField.SetValue(component, false);
                }
            }
            catch (Exception)
            {
                // Silently fail - this is a cosmetic feature
            }
        }
        
        /// <summary>
        /// Assigns IconResources.AIScriptIcon to the component. It uses a writable public
        /// Icon_24x24 property if there is one, and otherwise a non-public m_icon_override field. A
        /// null bitmap or a missing member leaves the icon unchanged.
        /// </summary>
        private static void SetComponentIcon(IGH_Component component)
        {
            try
            {
                var iconBitmap = GrasshopperAI.Resources.IconResources.AIScriptIcon;
                if (iconBitmap == null) return;
                
                var componentType = component.GetType();

                var iconProp = componentType.GetProperty("Icon_24x24", 
                    BindingFlags.Public | BindingFlags.Instance);
                
                if (iconProp != null && iconProp.CanWrite)
                {
                    iconProp.SetValue(component, iconBitmap);
                }
                else
                {
                    var iconField = componentType.GetField("m_icon_override", 
                        BindingFlags.NonPublic | BindingFlags.Instance);
                    if (iconField != null)
                    {
                        iconField.SetValue(component, iconBitmap);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Returns whether errors were found, together with their text. For a component whose
        /// runtime class is named UnifiedPlanariaComponent, it syncs parameters into the internal
        /// script component and compiles that component; any non-null compile result is returned
        /// directly. Otherwise it joins the error-level runtime messages of the internal or outer
        /// component. A null component or an exception reports no errors, so a false result can
        /// also mean the check itself could not run.
        /// </summary>
        public static CompilationErrorResult CheckCompilationErrors(IGH_Component component)
        {
            try
            {
                if (component == null) return new CompilationErrorResult(false, "");
                
                var compType = component.GetType();
                
                // Unified path: if UnifiedPlanariaComponent, sync parameters and Roslyn compile internal instance
                IGH_Component internalComp = component;
                IGH_Component scriptComp = null;
                
                // The test compares the exact runtime class name, so a subclass with another name
                // takes the plain message path. InjectCodeAndUpdateParameters uses a type test
                // instead.
                if (compType.Name == "UnifiedPlanariaComponent")
                {
                    // Sync parameters to the internal component
                    compType.GetMethod("SyncParametersToInternalComponent", 
                        BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(component, null);
                    
                    // Get internal script component
                    scriptComp = compType.GetField("_internalScriptComponent", 
                        BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(component) as IGH_Component;
                    
                    // If the internal component field is missing or null, internalComp stays the
                    // outer component and only its own messages are read.
                    if (scriptComp != null)
                    {
                        internalComp = scriptComp;
                        
                        // Roslyn compile the internal instance via reflection
                        var compilationResult = TryRoslynCompilation(internalComp);
                        // Null means a compile could not be attempted, not that it passed; only
                        // then does the code go on to the runtime messages.
                        if (compilationResult != null)
                        {
                            // Roslyn compilation succeeded or explicitly failed
                            // Return immediately to avoid checking internal messages
                            return compilationResult;
                        }
                        // If Roslyn compilation couldn't be performed, fall through to check runtime messages
                    }
                }
                
                // Get runtime messages from internal component (only if Roslyn compilation wasn't possible)
                var messages = internalComp.RuntimeMessages(GH_RuntimeMessageLevel.Error);
                
                if (messages != null && messages.Count > 0)
                {
                    // Collect all error messages
                    var errorMessages = new System.Text.StringBuilder();
                    // Messages are joined one per line and the result is trimmed, e.g. messages
                    // "A" and "B" give "A", a newline, then "B".
                    foreach (var msg in messages)
                    {
                        errorMessages.AppendLine(msg);
                    }
                    return new CompilationErrorResult(true, errorMessages.ToString().Trim());
                }
                
                return new CompilationErrorResult(false, "");
            }
            catch (Exception)
            {
                return new CompilationErrorResult(false, "");
            }
        }
        
        /// <summary>
        /// Try Roslyn compilation on internal script component
        /// Uses reflection to create source pieces and compile them
        /// Returns null if not applicable, or CompilationErrorResult with error info
        /// </summary>
        private static CompilationErrorResult TryRoslynCompilation(IGH_Component internalComp)
        {
            // Runs a compile through members found by reflection on the internal component. It
            // gets ScriptSource, passes it to CreateSourceForCompile, takes the name and text from
            // the returned tuple, passes them to CompileSource, and reads the diagnostics from the
            // returned object. Null means the compile could not be attempted, for example because
            // of a missing member, a null result, empty text, no diagnostics or any exception.
            // Only diagnostics with Severity "Error" count; warnings do not.
            try
            {
                // Get script source from internal component
                var scriptSourceProp = internalComp.GetType().GetProperty("ScriptSource", 
                    BindingFlags.Public | BindingFlags.Instance);
                if (scriptSourceProp == null) return null;
                
                var scriptSource = scriptSourceProp.GetValue(internalComp);
                if (scriptSource == null) return null;
                
                // Create source pieces using CreateSourceForCompile
                var createSourceMethod = internalComp.GetType()
                    .GetMethod("CreateSourceForCompile", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (createSourceMethod == null) return null;
                
                var sourceTuple = createSourceMethod.Invoke(internalComp, new object[] { scriptSource });
                if (sourceTuple == null) return null;
                
                // Extract (assemblyName, headerSource, fullSource, unsafeText) from tuple
                var tupleType = sourceTuple.GetType();
                // Only Item1, read as the assembly name, and Item4, read as the text handed to
                // CompileSource, are taken from the tuple.
                var item1Prop = tupleType.GetProperty("Item1");
                var item4Prop = tupleType.GetProperty("Item4"); // unsafeText
                
                string assemblyName = item1Prop?.GetValue(sourceTuple) as string ?? "";
                string unsafeText = item4Prop?.GetValue(sourceTuple) as string ?? "";

                // An empty or missing assembly name is replaced with "TempAssembly" so that
                // CompileSource still gets a name.
                string safeAssemblyName = string.IsNullOrEmpty(assemblyName) ? "TempAssembly" : assemblyName;
                // With no text to compile there is nothing to diagnose, so the caller falls back
                // to runtime messages.
                if (string.IsNullOrEmpty(unsafeText))
                {
                    return null;
                }

                var compileSourceMethod = internalComp.GetType()
                    .GetMethod("CompileSource", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (compileSourceMethod == null) return null;
                
                var scriptingObj = compileSourceMethod.Invoke(internalComp, new object[] { safeAssemblyName, unsafeText });
                if (scriptingObj == null) return null;
                
                var diagMethods = scriptingObj.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => m.Name == "GetDiagnostics").ToList();
                
                object diagnostics = null;
                // Tries each GetDiagnostics overload. A zero-argument overload is called as is, a
                // one-argument overload is given CancellationToken.None, and other arities are
                // skipped. The first non-null result wins. An overload that throws, including one
                // whose parameter is not a CancellationToken, is skipped.
                foreach (var method in diagMethods)
                {
                    var parameters = method.GetParameters();
                    try
                    {
                        if (parameters.Length == 0)
                        {
                            diagnostics = method.Invoke(scriptingObj, null);
                        }
                        else if (parameters.Length == 1)
                        {
                            diagnostics = method.Invoke(scriptingObj, new object[] { System.Threading.CancellationToken.None });
                        }
                        if (diagnostics != null) break;
                    }
                    catch { }
                }
                
                if (diagnostics == null) return null;
                
                // Check diagnostics for errors
                var diagEnumerable = diagnostics as System.Collections.IEnumerable;
                // A diagnostics object that is not enumerable skips the error count and ends in a
                // no-errors result.
                if (diagEnumerable != null)
                {
                    var errorMessages = new System.Text.StringBuilder();
                    int errorCount = 0;
                    foreach (var diag in diagEnumerable)
                    {
                        // Severity is compared by its ToString text, so an enum value named Error
                        // matches. Each matching diagnostic is recorded as one line of its own
                        // ToString().
                        var severity = diag.GetType().GetProperty("Severity")?.GetValue(diag)?.ToString() ?? "";
                        if (severity == "Error")
                        {
                            errorCount++;
                            errorMessages.AppendLine(diag.ToString());
                        }
                    }
                    
                    if (errorCount > 0)
                    {
                        return new CompilationErrorResult(true, errorMessages.ToString().Trim());
                    }
                }
                
                // Compilation successful, no errors
                return new CompilationErrorResult(false, "");
            }
            catch
            {
                return null;
            }
        }
        
        /// <summary>
        /// Reads ScriptSource.ScriptCode through reflection. It returns null when either property
        /// is missing or unreadable, when ScriptSource is null, when the value is not a string, or
        /// on any exception.
        /// </summary>
        public static string GetComponentCode(IGH_Component component)
        {
            try
            {
                var scriptSourceProp = component.GetType().GetProperty("ScriptSource", 
                    BindingFlags.Public | BindingFlags.Instance);
                
                if (scriptSourceProp == null) return null;

                var scriptSource = scriptSourceProp.GetValue(component);
                if (scriptSource == null) return null;

                var scriptCodeProp = scriptSource.GetType().GetProperty("ScriptCode", 
                    BindingFlags.Public | BindingFlags.Instance);
                
                if (scriptCodeProp == null || !scriptCodeProp.CanRead) return null;

                return scriptCodeProp.GetValue(scriptSource) as string;
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// Injects the code and, for components other than UnifiedPlanariaComponent, expires the
        /// solution with recompute. It returns true only when the status string contains ✓. The
        /// expire runs whether or not the injection succeeded.
        /// </summary>
        public static bool UpdateComponentCode(IGH_Component component, string newCode)
        {
            try
            {
                string result = InjectCodeAndUpdateParameters(component, newCode);
                
                // Skip ExpireSolution for UnifiedPlanariaComponent
                // InjectCodeAndUpdateParameters already calls SetSourceCode for it
                if (!(component is GrasshopperAI.Dev.UnifiedPlanariaComponent))
                {
                    component.ExpireSolution(true);
                }
                
                // Success depends only on the ✓ marker in the message from
                // InjectCodeAndUpdateParameters; any exception from ExpireSolution gives false
                // through the catch.
                return result.Contains("✓");
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 根据 AI 返回的类型字符串创建强类型参数
        /// 当失败时返回 Param_GenericObject（支持所有类型）
        /// </summary>
        public static IGH_Param CreateTypedParameter(string typeName)
        {
            // Maps a type name, trimmed and compared without case, to a Grasshopper parameter
            // class name and creates an instance from the Grasshopper assembly. Empty or unknown
            // names, unresolved classes and failed construction all return the fallback parameter,
            // which itself can be null. For example, "  Point3D " gives Param_Point, "polyline"
            // gives Param_Curve, "nurbscurve" gives Param_Geometry and "float" gives the fallback.
            if (string.IsNullOrEmpty(typeName))
                return CreateFallbackParameter();

            // 标准化类型名称
            string normalized = typeName.Trim();
            
            // 类型名称到参数类的映射表
            string paramClassName = null;
            
            switch (normalized.ToLowerInvariant())
            {
                // 几何类型
                case "curve":
                    paramClassName = "Param_Curve";
                    break;
                case "point":
                case "point3d":
                    paramClassName = "Param_Point";
                    break;
                case "vector3d":
                case "vector":
                    paramClassName = "Param_Vector";
                    break;
                case "plane":
                    paramClassName = "Param_Plane";
                    break;
                case "surface":
                    paramClassName = "Param_Surface";
                    break;
                case "brep":
                    paramClassName = "Param_Brep";
                    break;
                case "mesh":
                    paramClassName = "Param_Mesh";
                    break;
                case "line":
                    paramClassName = "Param_Line";
                    break;
                case "circle":
                    paramClassName = "Param_Circle";
                    break;
                case "arc":
                    paramClassName = "Param_Arc";
                    break;
                case "rectangle3d":
                case "rectangle":
                    paramClassName = "Param_Rectangle";
                    break;
                case "box":
                    paramClassName = "Param_Box";
                    break;
                case "transform":
                    paramClassName = "Param_Transform";
                    break;
                case "geometry":
                case "geometrybase":
                    paramClassName = "Param_Geometry";
                    break;
                case "subd":
                    paramClassName = "Param_SubD";
                    break;
                case "extrusion":
                    paramClassName = "Param_Extrusion";
                    break;
                // 曲線類型別名
                case "polyline":
                case "polycurve":
                    paramClassName = "Param_Curve";
                    break;
                case "nurbs":
                case "nurbssurface":
                case "nurbscurve":
                    paramClassName = "Param_Geometry";  // NURBS 通用，使用 Geometry
                    break;
                    
                // 基本类型
                case "double":
                case "number":
                    paramClassName = "Param_Number";
                    break;
                case "integer":
                case "int":
                    paramClassName = "Param_Integer";
                    break;
                case "string":
                case "text":
                    paramClassName = "Param_String";
                    break;
                case "boolean":
                case "bool":
                    paramClassName = "Param_Boolean";
                    break;
                case "color":
                case "colour":
                    paramClassName = "Param_Colour";
                    break;
                    
                // 区间和域
                case "interval":
                case "domain":
                    paramClassName = "Param_Interval";
                    break;
                case "domain2d":
                case "interval2d":
                    paramClassName = "Param_Interval2D";
                    break;
                    
                // 其他类型
                case "guid":
                    paramClassName = "Param_Guid";
                    break;
                case "datetime":
                case "time":
                    paramClassName = "Param_Time";
                    break;
                case "filepath":
                case "path":
                    paramClassName = "Param_FilePath";
                    break;
                    
                default:
                    // 未知类型，返回通用参数
                    return CreateFallbackParameter();
            }

            // 使用反射动态创建参数
            if (paramClassName != null)
            {
                try
                {
                    // Builds an assembly-qualified name such as
                    // "Grasshopper.Kernel.Parameters.Param_Point, Grasshopper"; Type.GetType
                    // returns null if it cannot be resolved.
                    var paramType = Type.GetType($"Grasshopper.Kernel.Parameters.{paramClassName}, Grasshopper");
                    if (paramType != null)
                    {
                        // Activator.CreateInstance needs a public parameterless constructor; a
                        // failure is caught and the fallback is used.
                        return (IGH_Param)Activator.CreateInstance(paramType);
                    }
                }
                catch (Exception)
                {
                    // 创建强类型参数失败，使用备用
                }
            }

            // 回退到通用参数
            return CreateFallbackParameter();
        }

        /// <summary>
        /// 创建备用参数（优先 Param_GenericObject，其次 Param_ScriptVariable）
        /// </summary>
        private static IGH_Param CreateFallbackParameter()
        {
            // Returns a new Param_GenericObject if that class resolves, otherwise a
            // Param_ScriptVariable, otherwise null. Creation exceptions also give null.
            try
            {
                // 优先使用 Param_GenericObject
                var genericType = Type.GetType("Grasshopper.Kernel.Parameters.Param_GenericObject, Grasshopper");
                if (genericType != null)
                {
                    return (IGH_Param)Activator.CreateInstance(genericType);
                }

                // 回退到 Param_ScriptVariable
                var scriptVarType = Type.GetType("Grasshopper.Kernel.Parameters.Param_ScriptVariable, Grasshopper");
                if (scriptVarType != null)
                {
                    return (IGH_Param)Activator.CreateInstance(scriptVarType);
                }
            }
            catch (Exception)
            {
                // 参数创建失败
            }
            
            return null;
        }

        // 类型名称到参数类名称的映射表
        private static string GetExpectedParamClassName(string typeName)
        {
            // Returns the parameter class name for a type string, or null if it is unknown,
            // without creating anything. SyncComponentParameters compares this name with a
            // parameter's runtime class to decide on replacement. The table therefore has to agree
            // with CreateTypedParameter; if the two differ, a replaced parameter would never match
            // and would be swapped again on every sync.
            if (string.IsNullOrEmpty(typeName)) return null;
            
            string normalized = typeName.Trim().ToLowerInvariant();
            
            switch (normalized)
            {
                // 几何类型
                case "curve": return "Param_Curve";
                case "point":
                case "point3d": return "Param_Point";
                case "vector3d":
                case "vector": return "Param_Vector";
                case "plane": return "Param_Plane";
                case "surface": return "Param_Surface";
                case "brep": return "Param_Brep";
                case "mesh": return "Param_Mesh";
                case "line": return "Param_Line";
                case "circle": return "Param_Circle";
                case "arc": return "Param_Arc";
                case "rectangle3d":
                case "rectangle": return "Param_Rectangle";
                case "box": return "Param_Box";
                case "transform": return "Param_Transform";
                case "geometry":
                case "geometrybase": return "Param_Geometry";
                case "subd": return "Param_SubD";
                case "extrusion": return "Param_Extrusion";
                // 曲線類型別名
                case "polyline":
                case "polycurve": return "Param_Curve";
                case "nurbs":
                case "nurbssurface":
                case "nurbscurve": return "Param_Geometry";
                
                // 基本类型
                case "double":
                case "number": return "Param_Number";
                case "integer":
                case "int": return "Param_Integer";
                case "string":
                case "text": return "Param_String";
                case "boolean":
                case "bool": return "Param_Boolean";
                case "color":
                case "colour": return "Param_Colour";
                
                // 区间和域
                case "interval":
                case "domain": return "Param_Interval";
                case "domain2d":
                case "interval2d": return "Param_Interval2D";
                
                // 其他类型
                case "guid": return "Param_Guid";
                case "datetime":
                case "time": return "Param_Time";
                case "filepath":
                case "path": return "Param_FilePath";
                
                default: return null; // 未知类型
            }
        }

        /// <summary>
        /// 同步组件参数 - 只在 AI 提供类型信息且策略允许时才创建强类型参数
        /// 这样可以确保向后兼容：当 AI 返回 null 时，参数保持原样（Param_ScriptVariable）
        /// </summary>
        public static void SyncComponentParameters(IGH_Component component, GrasshopperAI.Services.CodeGenerationResult fixedResult)
        {
            // Changes inputs first, then outputs, in the same order on each side. It removes
            // parameters whose Name and NickName are both missing from the new list. On the
            // unified component with types given, it replaces kept parameters whose class differs
            // from the expected one. It then adds listed names not yet present. Other components
            // get Param_ScriptVariable parameters with type hints, followed by a final hint pass
            // over all inputs. An exception stops the sync at that point and keeps any changes
            // already made.
            if (component == null || fixedResult == null) return;
            
            try
            {
                // The unified flag decides between typed parameters and script variables with type
                // hints, both when replacing and when adding.
                bool isUnified = component is GrasshopperAI.Dev.UnifiedPlanariaComponent;
                var paramScriptVariableType = Type.GetType("Grasshopper.Kernel.Parameters.Param_ScriptVariable, Grasshopper");
                
                // Without Param_ScriptVariable, the non-unified path stops here, because every
                // parameter it adds is of that class.
                if (paramScriptVariableType == null && !isUnified) return;

                // =======================================================
                // 处理输入参数
                // =======================================================
                if (fixedResult.InputParameters != null)
                {
                    var newInputNames = fixedResult.InputParameters;
                    var currentInputs = component.Params.Input.Select(p => p.Name).ToList();

                    // 移除过期的参数
                    var toRemove = component.Params.Input.Where(p => 
                        !newInputNames.Contains(p.Name) && !newInputNames.Contains(p.NickName)
                    ).ToList();

                    foreach (var p in toRemove)
                    {
                        component.Params.UnregisterInputParameter(p);
                    }
                    
                    // Type-based replacement happens only on the unified component, and only when
                    // ParameterTypes is given.
                    if (isUnified && fixedResult.ParameterTypes != null)
                    {
                        var paramsToReplace = new List<Tuple<IGH_Param, string, int>>();
                        for (int i = 0; i < component.Params.Input.Count; i++)
                        {
                            var existingParam = component.Params.Input[i];
                            string paramName = existingParam.Name;
                            string aiType = null;
                            
                            // An exact key is tried first, then a case-insensitive one. For
                            // example, input "Radius" takes the type listed under "radius"; if
                            // several keys differ only in case, the first in dictionary order is
                            // used.
                            if (fixedResult.ParameterTypes.ContainsKey(paramName))
                            {
                                aiType = fixedResult.ParameterTypes[paramName];
                            }
                            else
                            {
                                var key = fixedResult.ParameterTypes.Keys.FirstOrDefault(k =>
                                    string.Equals(k, paramName, StringComparison.OrdinalIgnoreCase));
                                if (key != null) aiType = fixedResult.ParameterTypes[key];
                            }
                            
                            if (aiType != null)
                            {
                                string expectedParamClassName = GetExpectedParamClassName(aiType);
                                string currentClassName = existingParam.GetType().Name;
                                
                                // Unknown type strings give no expected class and never cause a
                                // replacement. A parameter whose class already matches is kept,
                                // e.g. a Param_Number for "double".
                                if (!string.IsNullOrEmpty(expectedParamClassName) && currentClassName != expectedParamClassName)
                                {
                                    paramsToReplace.Add(Tuple.Create(existingParam, aiType, i));
                                }
                            }
                        }
                        
                        // Replacements are collected first so that the Input list is not changed
                        // while it is being indexed. Each replacement re-registers at its recorded
                        // index, so the indices of later entries stay valid.
                        foreach (var replacement in paramsToReplace)
                        {
                            var oldParam = replacement.Item1;
                            string typeName = replacement.Item2;
                            int index = replacement.Item3;
                            
                            string paramName = oldParam.Name;
                            string nickName = oldParam.NickName;
                            string description = oldParam.Description;
                            var access = oldParam.Access;
                            
                            // The old parameter is removed before the new one is registered at the
                            // same index, so the input order seen by the script stays the same; its
                            // wires are taken over by the new one.
                            var sources = oldParam.Sources.ToList();
                            component.Params.UnregisterInputParameter(oldParam);
                            
                            // Name, NickName, Description and Access are copied from the old
                            // parameter. An entry in ParameterAccess, found only under the exact
                            // Name, then overrides the access.
                            var strongParam = CreateTypedParameter(typeName) ?? CreateFallbackParameter();
                            strongParam.Name = paramName;
                            strongParam.NickName = nickName;
                            strongParam.Description = description;
                            strongParam.Access = access;
                            
                            if (fixedResult.ParameterAccess?.ContainsKey(paramName) == true)
                                strongParam.Access = ParseAccess(fixedResult.ParameterAccess[paramName]);
                            
                            // The new parameter must be registered before the saved source wires
                            // are reattached to it.
                            component.Params.RegisterInputParam(strongParam, index);
                            foreach (var source in sources) strongParam.AddSource(source);
                            
                            // Only an exact-Name default is applied. The AI type string, e.g.
                            // "int", is passed as the declared type for conversion.
                            if (fixedResult.ParameterDefaultValues?.ContainsKey(paramName) == true)
                            {
                                SetParameterDefaultValue(strongParam, paramName, fixedResult.ParameterDefaultValues[paramName], typeName);
                            }
                        }
                    }
                    
                    // Rebuilt after removals and replacements, holding both the Name and the
                    // NickName of every current input.
                    currentInputs = component.Params.Input.SelectMany(p => new[] { p.Name, p.NickName }).ToList();

                    foreach (var name in newInputNames)
                    {
                        // Matching here accepts Name or NickName, case-sensitive, like the removal
                        // step, so a parameter kept through its NickName is not added again.
                        if (!currentInputs.Contains(name))
                        {
                            // The declared type is looked up by exact key only, unlike the
                            // case-insensitive lookup used for replacement.
                            string declaredType = fixedResult.ParameterTypes?.ContainsKey(name) == true
                                ? fixedResult.ParameterTypes[name]
                                : null;

                            // 決定參數類型：如果 AI 提供了類型且是 Unified，創建強類型參數
                            // 否則使用通用參數（graceful fallback）
                            IGH_Param newParam;
                            // The unified component gets a typed parameter when a type is
                            // declared. Without a declared type, the unified component and every
                            // other component get a Param_ScriptVariable.
                            if (isUnified && !string.IsNullOrEmpty(declaredType))
                            {
                                newParam = CreateTypedParameter(declaredType);
                                if (newParam == null)
                                    newParam = CreateFallbackParameter();
                            }
                            else
                            {
                                // 默認：使用 ScriptVariable（與舊行為兼容）
                                newParam = (IGH_Param)Activator.CreateInstance(paramScriptVariableType);
                            }

                            // The listed name is used as both Name and NickName, so later syncs
                            // match the parameter either way.
                            newParam.Name = name;
                            newParam.NickName = name;
                            // Without a description entry, the text defaults to "Input: " followed
                            // by the name.
                            newParam.Description = 
                                fixedResult.ParameterDescriptions?.ContainsKey(name) == true 
                                ? fixedResult.ParameterDescriptions[name] 
                                : "Input: " + name;
                            
                            if (fixedResult.ParameterAccess?.ContainsKey(name) == true)
                                newParam.Access = ParseAccess(fixedResult.ParameterAccess[name]);
                            
                            // Registered without an index, so new inputs come after the existing
                            // ones, in the order of the new list.
                            component.Params.RegisterInputParam(newParam);
                            
                            // Type hints are used only on the non-unified path, and are set after
                            // registration.
                            if (!isUnified && declaredType != null)
                            {
                                SetParameterTypeHint(newParam, name, name, fixedResult.ParameterTypes);
                            }

                            // Default values are applied to new inputs as well as to replaced
                            // ones. Outputs get none.
                            if (fixedResult.ParameterDefaultValues?.ContainsKey(name) == true)
                            {
                                SetParameterDefaultValue(newParam, name, fixedResult.ParameterDefaultValues[name], declaredType);
                            }
                        }
                    }
                }

                // =======================================================
                // 处理输出参数
                // =======================================================
                if (fixedResult.OutputParameters != null)
                {
                    // Outputs follow the same remove, replace and add steps as inputs, except that
                    // wires are carried over through recipients and no default values are set.
                    var newOutputNames = fixedResult.OutputParameters;
                    
                    var toRemove = component.Params.Output.Where(p => 
                        !newOutputNames.Contains(p.Name) && !newOutputNames.Contains(p.NickName)
                    ).ToList();

                    foreach (var p in toRemove)
                    {
                        component.Params.UnregisterOutputParameter(p);
                    }
                    
                    if (isUnified && fixedResult.ParameterTypes != null)
                    {
                        var outputsToReplace = new List<Tuple<IGH_Param, string, int>>();
                        // Types for outputs come from the same ParameterTypes map as for inputs,
                        // with the exact key first and then a case-insensitive one.
                        for (int i = 0; i < component.Params.Output.Count; i++)
                        {
                            var existingParam = component.Params.Output[i];
                            string paramName = existingParam.Name;
                            string aiType = null;
                            
                            if (fixedResult.ParameterTypes.ContainsKey(paramName))
                            {
                                aiType = fixedResult.ParameterTypes[paramName];
                            }
                            else
                            {
                                var key = fixedResult.ParameterTypes.Keys.FirstOrDefault(k =>
                                    string.Equals(k, paramName, StringComparison.OrdinalIgnoreCase));
                                if (key != null) aiType = fixedResult.ParameterTypes[key];
                            }
                            
                            if (aiType != null)
                            {
                                string expectedParamClassName = GetExpectedParamClassName(aiType);
                                string currentClassName = existingParam.GetType().Name;
                                
                                if (!string.IsNullOrEmpty(expectedParamClassName) && currentClassName != expectedParamClassName)
                                {
                                    outputsToReplace.Add(Tuple.Create(existingParam, aiType, i));
                                }
                            }
                        }
                        
                        foreach (var replacement in outputsToReplace)
                        {
                            var oldParam = replacement.Item1;
                            string typeName = replacement.Item2;
                            int index = replacement.Item3;
                            
                            string paramName = oldParam.Name;
                            string nickName = oldParam.NickName;
                            string description = oldParam.Description;
                            var access = oldParam.Access;
                            
                            // Left wired so that each recipient can take the new output in its place.
                            component.Params.UnregisterOutputParameter(oldParam, false);
                            
                            // Metadata is copied in the same way as for inputs, and an exact-Name
                            // ParameterAccess entry overrides the access.
                            var strongParam = CreateTypedParameter(typeName) ?? CreateFallbackParameter();
                            strongParam.Name = paramName;
                            strongParam.NickName = nickName;
                            strongParam.Description = description;
                            strongParam.Access = access;
                            
                            if (fixedResult.ParameterAccess?.ContainsKey(paramName) == true)
                                strongParam.Access = ParseAccess(fixedResult.ParameterAccess[paramName]);
                            
                            // Placing the new output at the old index keeps the output order that
                            // the script writes to.
                            component.Params.RegisterOutputParam(strongParam, index);
                            // The recipients are copied before the loop because ReplaceSource
                            // rewires each recipient from the old output to the new one while the
                            // list is being read.
                            foreach (var recipient in oldParam.Recipients.ToList()) recipient.ReplaceSource(oldParam, strongParam);
                        }
                    }
                    
                    // Collected after removals and replacements so only names still missing are
                    // added; the same Name-or-NickName, case-sensitive match applies as for inputs.
                    var currentOutputs = component.Params.Output.SelectMany(p => new[] { p.Name, p.NickName }).ToList();

                    foreach (var name in newOutputNames)
                    {
                        // Missing outputs are added at the end, in the order of the new list.
                        if (!currentOutputs.Contains(name))
                        {
                            string declaredType = fixedResult.ParameterTypes?.ContainsKey(name) == true
                                ? fixedResult.ParameterTypes[name]
                                : null;

                            IGH_Param newParam;
                            // Outputs use the same rule as inputs: a typed parameter on the
                            // unified component when a type is declared, otherwise a
                            // Param_ScriptVariable.
                            if (isUnified && !string.IsNullOrEmpty(declaredType))
                            {
                                newParam = CreateTypedParameter(declaredType);
                                if (newParam == null)
                                    newParam = CreateFallbackParameter();
                            }
                            else
                            {
                                newParam = (IGH_Param)Activator.CreateInstance(paramScriptVariableType);
                            }

                            newParam.Name = name;
                            newParam.NickName = name;
                            // Without a description entry, the text defaults to "Output: "
                            // followed by the name.
                            newParam.Description = 
                                fixedResult.ParameterDescriptions?.ContainsKey(name) == true 
                                ? fixedResult.ParameterDescriptions[name] 
                                : "Output: " + name;
                            
                            if (fixedResult.ParameterAccess?.ContainsKey(name) == true)
                                newParam.Access = ParseAccess(fixedResult.ParameterAccess[name]);
                            
                            component.Params.RegisterOutputParam(newParam);
                            
                            // Outputs get type hints only on the non-unified path, from the
                            // exact-key entry.
                            if (!isUnified && declaredType != null)
                            {
                                SetParameterTypeHint(newParam, name, name, fixedResult.ParameterTypes);
                            }
                        }
                    }
                }
                
                // A final pass over every input on the non-unified component, including inputs
                // that existed before this sync; outputs were hinted only when they were added.
                if (!isUnified && fixedResult.ParameterTypes != null && fixedResult.ParameterTypes.Count > 0)
                {
                    UpdateParameterTypeHints(component, fixedResult.ParameterTypes);
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
