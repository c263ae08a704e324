// Stand-in for the IDEA test executive: step parameters, inputs and results, test packages,
// their nest devices, the registered services, the saved variables and the relay helper.
using System.Globalization;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Devices;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.DB.Models;

namespace IDEA.TestExecutive.DB.Models
{
    public class StepParameter
    {
        public string Name { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public Dictionary<string, string> Data { get; set; } = new();

        public T GetDataValue<T>(string key) => StepExecutionInput.Convert<T>(Data[key]);
    }
}

namespace IDEA.TestExecutive.Core.Models
{
    public class StepExecutionInput(IEnumerable<StepParameter> parameters)
    {
        private readonly List<StepParameter> _parameters = parameters.ToList();

        internal static T Convert<T>(string value) => (T)System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);

        public StepParameter? GetStepParameter(string name, bool enforceRequired = false)
        {
            var parameter = _parameters.Find(p => p.Name == name);
            if (parameter == null && enforceRequired)
            {
                throw new InvalidOperationException($"Required step parameter '{name}' is missing.");
            }

            return parameter;
        }

        public T? GetStepParameterValue<T>(string name, bool enforceRequired = false)
        {
            var parameter = GetStepParameter(name, enforceRequired);
            return parameter == null ? default : Convert<T>(parameter.Value);
        }

        public T GetStepParameterValueOrDefault<T>(string name, T defaultValue)
        {
            var parameter = GetStepParameter(name);
            return parameter == null ? defaultValue : Convert<T>(parameter.Value);
        }
    }

    public class StepExecutionResult
    {
        public bool Passed { get; private init; }
        public string Message { get; private init; } = string.Empty;

        public static StepExecutionResult CreateAutoResult(bool passed, string message) => new() { Passed = passed, Message = message };

        public static StepExecutionResult CreateFailedResult(string message) => CreateAutoResult(false, message);
    }

    /// <summary>Runs the test methods of a package by their names.</summary>
    public class TestPackageDescriptor(Type type, object package) : ITestPackageDescriptor
    {
        public StepExecutionResult RunTestMethod(string methodName, StepExecutionInput input)
        {
            var method = type.GetMethod(methodName) ?? throw new InvalidOperationException($"Unknown test method '{methodName}'.");
            return (StepExecutionResult)method.Invoke(package, [input])!;
        }
    }
}

namespace IDEA.TestExecutive.Core.Interfaces
{
    public interface ITestPackageDescriptor
    {
        StepExecutionResult RunTestMethod(string methodName, StepExecutionInput input);
    }
}

namespace IDEA.TestExecutive.Core.Models.Tests
{
    public abstract class TestMethodPackageBase
    {
        /// <summary>The devices of the nest that this package tests.</summary>
        public List<IDevice> NestDevices { get; } = new();

        public abstract ITestPackageDescriptor GetTestMethodPackageDescriptor();

        protected T GetNestDevice<T>() => NestDevices.OfType<T>().First();
    }
}

namespace IDEA.TestExecutive.Core.Services
{
    public static class ServiceManager
    {
        private static readonly Dictionary<Type, object> _services = new();

        public static void RegisterService<T>(T service) where T : notnull => _services[typeof(T)] = service;

        public static T GetRegisteredService<T>() => _services.TryGetValue(typeof(T), out var service)
            ? (T)service
            : throw new InvalidOperationException($"No service of type {typeof(T).Name} is registered.");
    }

    public class LockService
    {
        public object LockObject { get; } = new();
    }

    public static class VariableManager
    {
        public static Dictionary<string, string> Variables { get; } = new();

        public static void AddVariable(string name, string value) => Variables[name] = value;
    }
}

namespace IDEA.TestExecutive.Core.Helpers
{
    public static class TestMethodsHelper
    {
        /// <summary>Switches the relay named by the parameter's "Owl ID" and "Channel", then waits pause ms.</summary>
        public static void SetOwlRelayWithStepParameter(StepParameter parameter, Owl owl, int pause, bool state)
        {
            owl.SetRelay(parameter.GetDataValue<int>("Owl ID"), parameter.GetDataValue<int>("Channel"), state);
            Thread.Sleep(pause);
        }
    }
}

namespace IDEA.Extensions
{
    public static class DoubleExtensions
    {
        private static readonly string[] _prefixes = ["f", "p", "n", "µ", "m", "", "k", "M", "G", "T"];

        public static bool IsInRange(this double value, double min, double max) => value >= min && value <= max;

        /// <summary>Engineering notation with an SI prefix, e.g. 1500 -> "1.5 kOhms".</summary>
        public static string ToEngineering(this double value, string unit)
        {
            var exponent = value == 0 ? 0 : (int)Math.Floor(Math.Log10(Math.Abs(value)) / 3);
            exponent = Math.Clamp(exponent, -5, 4);
            var mantissa = value / Math.Pow(1000, exponent);
            return $"{mantissa.ToString("0.###", CultureInfo.InvariantCulture)} {_prefixes[exponent + 5]}{unit}";
        }
    }
}
