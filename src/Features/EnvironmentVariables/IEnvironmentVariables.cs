/*
 * Variable sets are filled through Initialize from a helper; the generic interface exposes one set
 * whose type needs a parameterless constructor.
 */
namespace Jalnotec.Pim.Features.EnvironmentVariables
{
	public delegate string GetEnvironmentVariableByName(string name);

	public interface IEnvironmentVariables
	{
		void Initialize(EnvironmentVariableHelper environmentVariableHelper);
	}

	public interface IEnvironmentVariables<out T>
		where T : IEnvironmentVariables, new()
	{
		T Variables { get; }
	}
}
