/*
 * Stores typed settings as database rows holding a name, the full name of the value's type and the
 * value as text, using a fresh context from the factory for each call. Enums are kept as integers,
 * strings, numbers, booleans and Color as their ToString text, and other types as JSON; reads
 * reverse this and match a row only when both name and stored type agree with T. Reads log and
 * rethrow failures, while create, update and delete only log them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using rallezo.Domain;
using rallezo.Domain.Entities;

namespace rallezo.Services.Settings;
public class SettingsService : ISettingsService
{
	private readonly IDbContextFactory<ApplicationDbContext> _contextFactory;
	private readonly ILogger<SettingsService> _logger;

	public SettingsService(IDbContextFactory<ApplicationDbContext> contextFactory, ILogger<SettingsService> logger)
	{
		_contextFactory = contextFactory;
		_logger = logger;
	}
	/// <summary>
	/// Matches by name only, so a row stored under another type still counts as present, even
	/// though a read with that type would not find it.
	/// </summary>
	public async Task<bool> HasSettingAsync(string name)
	{ 
		using var context = _contextFactory.CreateDbContext();
		return await context.Settings.AnyAsync(s => s.Name == name);
	}

	public async Task<T> ReadSettingAsync<T>(string name)
	{
		using var context = _contextFactory.CreateDbContext();
		try
		{
			// FirstAsync throws when no row has this name with exactly this type, e.g. a value
			// saved as Int32 and read as Double; the catch logs it and rethrows it.
			var dbSetting = await context.Settings.FirstAsync(s => s.Name == name && s.Type == typeof(T).FullName);

			if(typeof(T).IsEnum)
			{
				var value = int.Parse(dbSetting.Data);
				return (T)(object)value;
			}

			// The case is chosen by the short type name, so int? (named Nullable`1) is read as
			// JSON, while Color is parsed from the text its ToString wrote.
			var data = (typeof(T).Name switch
			{
				"String" => (T)Convert.ChangeType(dbSetting.Data, typeof(T)),
				"Int32" => (T)Convert.ChangeType(int.Parse(dbSetting.Data), typeof(T)),
				"Double" => (T)Convert.ChangeType(double.Parse(dbSetting.Data), typeof(T)),
				nameof(Color) => (T)Convert.ChangeType(Color.Parse(dbSetting.Data), typeof(T)),
				"Single" => (T)Convert.ChangeType(float.Parse(dbSetting.Data), typeof(T)),
				"Boolean" => (T)Convert.ChangeType(bool.Parse(dbSetting.Data), typeof(T)),
				_ => JsonSerializer.Deserialize<T>(dbSetting.Data)
			})!;

			return data;
		} catch(Exception ex)
		{
			_logger.LogError(ex, "Failed to load the setting {1} of type {2} from the database", name, typeof(T).FullName);
			throw;
		}
	}

	public T ReadSetting<T>(string name)
	{
		using var context = _contextFactory.CreateDbContext();
		try
		{
			var dbSetting = context.Settings.First(s => s.Name == name && s.Type == typeof(T).FullName);
			if (typeof(T).IsEnum)
			{
				var value = int.Parse(dbSetting.Data);
				return (T)(object)value;
			}

			var data = (typeof(T).Name switch
			{
				"String" => (T)Convert.ChangeType(dbSetting.Data, typeof(T)),
				"Int32" => (T)Convert.ChangeType(int.Parse(dbSetting.Data), typeof(T)),
				"Double" => (T)Convert.ChangeType(double.Parse(dbSetting.Data), typeof(T)),
				nameof(Color) => (T)Convert.ChangeType(Color.Parse(dbSetting.Data), typeof(T)),
				"Single" => (T)Convert.ChangeType(float.Parse(dbSetting.Data), typeof(T)),
				"Boolean" => (T)Convert.ChangeType(bool.Parse(dbSetting.Data), typeof(T)),
				_ => JsonSerializer.Deserialize<T>(dbSetting.Data)
			})!;

			return data;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to load the setting {1} of type {2} from the database", name, typeof(T).FullName);
			throw;
		}
	}

	public async Task UpdateSettingAsync<T>(string name, T data)
	{
		using var context = _contextFactory.CreateDbContext();
		try
		{
			string value;
			if (typeof(T).IsEnum)
			{
				// Written as the integer value so the read methods can parse it back with
				// int.Parse and convert it to T.
				value = ((int)(object)data!).ToString();
			}
			else
			{
				// The bool case applies only when T is exactly bool; a bool passed as another T,
				// such as object, is written as JSON instead.
				value = data switch
				{
					string x => x,
					int x => x.ToString(),
					double x => x.ToString(),
					float x => x.ToString(),
					bool x when typeof(T) == typeof(bool) => x.ToString(),
					Color x => x.ToString(),
					_ => JsonSerializer.Serialize(data)
				};
			}

			// Updating needs an existing row with the same name and type; without one, FirstAsync
			// throws, nothing is created and the failure is only logged.
			var dbSetting = await context.Settings.FirstAsync(s => s.Name == name && s.Type == typeof(T).FullName);
			dbSetting.Data = value;
			await context.SaveChangesAsync();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"Failed to save changes to the setting {name} of type {typeof(T).FullName} to the database");
		}
	}

	public async Task CreateSettingAsync<T>(string name, T data)
	{
		using var context = _contextFactory.CreateDbContext();
		try
		{
			string value;
			if (typeof(T).IsEnum)
			{
				value = ((int)(object)data!).ToString();
			}
			else
			{
				value = data switch
				{
					string x => x,
					int x => x.ToString(),
					double x => x.ToString(),
					float x => x.ToString(),
					bool x when typeof(T) == typeof(bool) => x.ToString(),
					Color x => x.ToString(),
					_ => JsonSerializer.Serialize(data)
				};
			}

			context.Settings.Add(new Setting
			{
				Name = name,
				Type = typeof(T).FullName,
				Data = value
			});
			await context.SaveChangesAsync();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"Failed to create the setting {name} of type {typeof(T).FullName} in the database");
		}
	}

	public async Task CreateSettingIfNotInDatabaseAsync<T>(string name, T data)
	{
		// The check looks at the name alone, so an existing row of any type blocks creation.
		if (!await HasSettingAsync(name))
			await CreateSettingAsync(name, data);
	}

	public async Task DeleteSettingAsync(string name)
	{
		using var context = _contextFactory.CreateDbContext();
		try
		{
			// Only Name is set, so Remove marks the stub deleted without loading the row; if no
			// row matches, SaveChangesAsync fails and the error is only logged.
			var setting = new Setting { Name = name };

			context.Remove(setting);

			await context.SaveChangesAsync();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to delete the setting " + name + " from the database");
		}
	}

	public async Task MigrateOrCreateSettingAsync<O, N>(string oldName, string newName, Dictionary<O, N> valueMapper, N newDefaultValue)
	{
		if (await HasSettingAsync(newName))
			return;

		if(!await HasSettingAsync(oldName))
		{
			await CreateSettingAsync(newName, newDefaultValue);
			return;
		}

		// This read throws if the old row is not stored as type O. For example, an old bool true
		// with mapper {true: A, false: B} creates the new setting with A.
		var oldValue = await ReadSettingAsync<O>(oldName);

		if (!valueMapper.TryGetValue(oldValue, out var newValue))
			throw new ArgumentException(nameof(valueMapper));
		
		// The new setting is created before the old one is deleted, so an interruption never loses
		// the value. Because create failures are only logged, the old setting is deleted only
		// once the new one is found in the database.
		await CreateSettingAsync(newName, newValue);
		if (await HasSettingAsync(newName))
			await DeleteSettingAsync(oldName);
	}
}
