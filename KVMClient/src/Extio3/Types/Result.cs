/*
 * Each of the two enums maps to a success flag and to its own name as text. ToString shows only
 * that name unless an operation was given.
 */
namespace Extio3.Types
{
	public enum ResultValue
	{
		Success,
		TransferError
	}

	public enum GeneralResultValue
	{
		Ok,
		InvalidArgument,
		UnknownFailure
	}

	/// <summary>
	/// The outcome of an operation, with the operation's name and a message when it failed.
	/// </summary>
	public class Result
	{
		public Result(ResultValue value)
		{
			this.IsSuccess = value == ResultValue.Success;
			this.Value = value.ToString();
		}

		public Result(GeneralResultValue value)
			: this(value, null, null)
		{
		}

		public Result(GeneralResultValue value, string operation, string message)
		{
			this.IsSuccess = value == GeneralResultValue.Ok;
			this.Value = value.ToString();
			this.Operation = operation;
			this.Message = message;
		}

		public bool IsSuccess { get; }

		public string Value { get; }

		public string Operation { get; }

		public string Message { get; }

		public override string ToString()
		{
			// Example: new Result(GeneralResultValue.InvalidArgument, "Save", "bad name") gives
			// "Save: InvalidArgument (bad name)". The ResultValue constructor leaves Operation
			// null, so that result prints only "Success" or "TransferError".
			return this.Operation == null ? this.Value : $"{this.Operation}: {this.Value} ({this.Message})";
		}
	}
}
