// Stand-in for AutoCount's DBSetting, the account book's database. SQL Server can't be had here, so it
// keeps the tables in memory (System.Data) and carries out only the statement shapes that the
// generated code sends: IF [NOT] EXISTS (SELECT …) BEGIN … END [ELSE BEGIN … END], CREATE TABLE,
// SELECT [TOP n] … FROM … [WHERE …], UPDATE … SET … [WHERE …] and INSERT INTO … (…) VALUES(…).
// A condition is "column = value" joined by AND; a value is ? (bound by position), @name (bound by
// name) or a quoted literal. What it can't carry out throws, as the server would.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace AutoCount.Data
{
	public class DBSetting
	{
		private readonly Dictionary<string, DataTable> _tables = new Dictionary<string, DataTable>(StringComparer.OrdinalIgnoreCase);

		public void ExecuteNonQuery(string sql, params object[] args)
		{
			Execute(sql, args, new List<DBParameter>());
		}

		public void ExecuteNonQuery(Action<DBCommand> buildCommand)
		{
			var command = new DBCommand();
			buildCommand(command);
			Execute(command.CommandText, new object[0], command.Parameters);
		}

		/// <returns>The first row of the last result set, or null when there is none</returns>
		public DataRow GetFirstDataRow(string sql, params object[] args)
		{
			var result = Execute(sql, args, new List<DBParameter>());
			return result == null || result.Rows.Count == 0 ? null : result.Rows[0];
		}

		public object ExecuteScalar(string sql, params object[] args)
		{
			return GetFirstDataRow(sql, args)?[0];
		}

		private DataTable Execute(string sql, object[] args, List<DBParameter> parameters)
		{
			var batch = new Batch(this, sql, args, parameters);
			var run = batch.Block();
			if (!batch.AtEnd)
				throw batch.Syntax();

			return run();
		}

		private DataTable Table(string name)
		{
			if (name.Equals("INFORMATION_SCHEMA.TABLES", StringComparison.OrdinalIgnoreCase))
			{
				var tables = new DataTable();
				tables.Columns.Add("TABLE_SCHEMA");
				tables.Columns.Add("TABLE_NAME");
				foreach (var table in _tables.Values)
					tables.Rows.Add("dbo", table.TableName);
				return tables;
			}

			if (!_tables.TryGetValue(name, out var found))
				throw new DataException($"Invalid object name '{name}'.");
			return found;
		}

		private static DataColumn Column(DataTable table, string name)
		{
			return table.Columns[name] ?? throw new DataException($"Invalid column name '{name}'.");
		}

		/// <summary>
		/// Converts a bound or literal value to the column's type; null stands for NULL.
		/// </summary>
		private static object ToColumnValue(DataColumn column, object value)
		{
			if (value == null || value is DBNull)
				return DBNull.Value;
			if (column.DataType == typeof(Guid))
				return value is Guid ? value : Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture));
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// "column = value" as the server's default collation sees it: NULL matches nothing, and
		/// text ignores case.
		/// </summary>
		private static bool Matches(DataRow row, string columnName, object value)
		{
			var column = Column(row.Table, columnName);
			var stored = row[column];
			var wanted = ToColumnValue(column, value);
			return stored is string text
				? string.Equals(text, wanted as string, StringComparison.OrdinalIgnoreCase)
				: !(stored is DBNull) && stored.Equals(wanted);
		}

		/// <summary>
		/// Parses one batch of statements into delegates that run it; each delegate returns its
		/// result set, or null. The whole batch is parsed before any of it runs, and the values are
		/// bound while parsing, so ? takes its argument by its place in the text.
		/// </summary>
		private sealed class Batch
		{
			private readonly DBSetting _owner;
			private readonly List<string> _tokens;
			private readonly object[] _args;
			private readonly List<DBParameter> _parameters;
			private int _position;
			private int _nextArg;

			internal Batch(DBSetting owner, string sql, object[] args, List<DBParameter> parameters)
			{
				_owner = owner;
				_tokens = Regex.Matches(sql, @"'(?:[^']|'')*'|@?\w+|\S").Cast<Match>().Select(m => m.Value).ToList();
				_args = args;
				_parameters = parameters;
			}

			internal bool AtEnd => _position == _tokens.Count;

			internal Exception Syntax()
			{
				return new DataException(AtEnd ? "Incorrect syntax near the end of the statement." : $"Incorrect syntax near '{_tokens[_position]}'.");
			}

			/// <summary>
			/// Statements up to the end of the batch or up to END, which it leaves unread.
			/// </summary>
			internal Func<DataTable> Block()
			{
				var statements = new List<Func<DataTable>>();
				while (!AtEnd && !Is("END"))
				{
					if (!Accept(";"))
						statements.Add(Statement());
				}

				return () =>
				{
					DataTable last = null;
					foreach (var statement in statements)
						last = statement() ?? last;
					return last;
				};
			}

			private Func<DataTable> Statement()
			{
				if (Accept("IF"))
					return If();
				if (Accept("SELECT"))
					return Select();
				if (Accept("UPDATE"))
					return Update();
				if (Accept("CREATE"))
				{
					Expect("TABLE");
					return CreateTable();
				}

				Expect("INSERT");
				Expect("INTO");
				return Insert();
			}

			private Func<DataTable> If()
			{
				var negate = Accept("NOT");
				Expect("EXISTS");
				Expect("(");
				Expect("SELECT");
				var query = Select();
				Expect(")");
				var then = BeginEnd();
				Func<DataTable> otherwise = () => null;
				if (Accept("ELSE"))
					otherwise = BeginEnd();

				return () => (query().Rows.Count > 0 != negate ? then : otherwise)();
			}

			private Func<DataTable> BeginEnd()
			{
				Expect("BEGIN");
				var block = Block();
				Expect("END");
				return block;
			}

			private Func<DataTable> CreateTable()
			{
				var name = TableName();
				var table = new DataTable(name);
				Expect("(");
				do
				{
					if (Accept("CONSTRAINT"))
					{
						Next();
						Expect("PRIMARY");
						Expect("KEY");
						Accept("CLUSTERED");
						Expect("(");
						table.PrimaryKey = Names().Select(key => Column(table, key)).ToArray();
						Expect(")");
						continue;
					}

					var column = table.Columns.Add(Next());
					if (Next().Equals("uniqueidentifier", StringComparison.OrdinalIgnoreCase))
						column.DataType = typeof(Guid);
					if (Accept("("))
					{
						while (Next() != ")")
						{
						}
					}

					if (Accept("NOT"))
					{
						Expect("NULL");
						column.AllowDBNull = false;
					}
					else
					{
						Accept("NULL");
					}
				}
				while (Accept(","));
				Expect(")");

				return () =>
				{
					if (_owner._tables.ContainsKey(name))
						throw new DataException($"There is already an object named '{name}' in the database.");
					_owner._tables.Add(name, table);
					return null;
				};
			}

			private Func<DataTable> Select()
			{
				var top = Accept("TOP") ? int.Parse(Next(), CultureInfo.InvariantCulture) : int.MaxValue;
				var columns = Names();
				Expect("FROM");
				var name = TableName();
				var where = Where();

				return () =>
				{
					var table = _owner.Table(name);
					var result = new DataTable();
					foreach (var column in columns)
					{
						if (int.TryParse(column, out _))
							result.Columns.Add(string.Empty, typeof(int));
						else
							result.Columns.Add(column, Column(table, column).DataType);
					}

					foreach (var row in table.Rows.Cast<DataRow>().Where(where).Take(top))
						result.Rows.Add(columns.Select(column => int.TryParse(column, out var number) ? number : row[column]).ToArray());
					return result;
				};
			}

			private Func<DataTable> Update()
			{
				var name = TableName();
				Expect("SET");
				var assignments = Conditions(",");
				var where = Where();

				return () =>
				{
					var table = _owner.Table(name);
					foreach (var row in table.Rows.Cast<DataRow>().Where(where).ToList())
					{
						foreach (var assignment in assignments)
						{
							var column = Column(table, assignment.Key);
							row[column] = ToColumnValue(column, assignment.Value);
						}
					}
					return null;
				};
			}

			private Func<DataTable> Insert()
			{
				var name = TableName();
				Expect("(");
				var columns = Names();
				Expect(")");
				Expect("VALUES");
				Expect("(");
				var values = new List<object>();
				do
				{
					values.Add(Value());
				}
				while (Accept(","));
				Expect(")");
				if (values.Count != columns.Count)
					throw new DataException("The number of columns in the INSERT statement does not match the number of values.");

				return () =>
				{
					var table = _owner.Table(name);
					var row = table.NewRow();
					for (var i = 0; i < columns.Count; i++)
					{
						var column = Column(table, columns[i]);
						row[column] = ToColumnValue(column, values[i]);
					}
					table.Rows.Add(row);
					return null;
				};
			}

			private Func<DataRow, bool> Where()
			{
				var conditions = Accept("WHERE") ? Conditions("AND") : new List<KeyValuePair<string, object>>();
				return row => conditions.All(condition => Matches(row, condition.Key, condition.Value));
			}

			/// <summary>
			/// "column = value" pairs joined by the separator.
			/// </summary>
			private List<KeyValuePair<string, object>> Conditions(string separator)
			{
				var conditions = new List<KeyValuePair<string, object>>();
				do
				{
					var column = Next();
					Expect("=");
					conditions.Add(new KeyValuePair<string, object>(column, Value()));
				}
				while (Accept(separator));
				return conditions;
			}

			private object Value()
			{
				var token = Next();
				if (token == "?")
					return _args[_nextArg++];
				if (token.StartsWith("@"))
				{
					var parameter = _parameters.FirstOrDefault(p => string.Equals(p.ParameterName, token, StringComparison.OrdinalIgnoreCase))
						?? throw new DataException($"Must declare the scalar variable \"{token}\".");
					return parameter.Value;
				}
				if (token.StartsWith("'"))
					return token.Substring(1, token.Length - 2).Replace("''", "'");

				_position--;
				throw Syntax();
			}

			/// <summary>
			/// A table named with dbo. or with no schema, or INFORMATION_SCHEMA.TABLES.
			/// </summary>
			private string TableName()
			{
				var name = Next();
				if (!Accept("."))
					return name;

				var schema = name;
				name = Next();
				return schema.Equals("dbo", StringComparison.OrdinalIgnoreCase) ? name : schema + "." + name;
			}

			private List<string> Names()
			{
				var names = new List<string>();
				do
				{
					names.Add(Next());
				}
				while (Accept(","));
				return names;
			}

			private bool Is(string token)
			{
				return !AtEnd && _tokens[_position].Equals(token, StringComparison.OrdinalIgnoreCase);
			}

			private bool Accept(string token)
			{
				if (!Is(token))
					return false;
				_position++;
				return true;
			}

			private void Expect(string token)
			{
				if (!Accept(token))
					throw Syntax();
			}

			private string Next()
			{
				if (AtEnd)
					throw Syntax();
				return _tokens[_position++];
			}
		}
	}

	/// <summary>
	/// The command that ExecuteNonQuery(Action) hands to its caller to fill.
	/// </summary>
	public sealed class DBCommand
	{
		public string CommandText { get; set; }

		public List<DBParameter> Parameters { get; } = new List<DBParameter>();

		public DBParameter CreateParameter()
		{
			return new DBParameter();
		}
	}

	public sealed class DBParameter
	{
		public string ParameterName { get; set; }

		public object Value { get; set; }
	}
}
