-- Registers UserDefinedFunctions.dll and its functions in the current database.
-- Run with sqlcmd: sqlcmd -S SERVER -d DATABASE -v AssemblyPath="C:\full\path\UserDefinedFunctions.dll" -i sql/install.sql

EXEC sp_configure 'clr enabled', 1;
RECONFIGURE;
GO

-- clr strict security, on by default from SQL Server 2017, loads only trusted assemblies.
DECLARE @hash varbinary(64);
SELECT @hash = HASHBYTES('SHA2_512', BulkColumn)
FROM OPENROWSET(BULK N'$(AssemblyPath)', SINGLE_BLOB) AS dll;
EXEC sys.sp_add_trusted_assembly @hash, N'UserDefinedFunctions';
GO

CREATE ASSEMBLY UserDefinedFunctions FROM N'$(AssemblyPath)' WITH PERMISSION_SET = SAFE;
GO

CREATE FUNCTION dbo.clr_UTF8toUnicode(@utf8Bytes varbinary(max)) RETURNS nvarchar(max)
AS EXTERNAL NAME [UserDefinedFunctions].[UserDefinedFunctions].[clr_UTF8toUnicode];
GO
CREATE FUNCTION dbo.clr_UnicodetoUTF8(@unicode nvarchar(max)) RETURNS varbinary(max)
AS EXTERNAL NAME [UserDefinedFunctions].[UserDefinedFunctions].[clr_UnicodetoUTF8];
GO
CREATE FUNCTION dbo.clr_DecimalToDouble(@Value decimal(38, 10)) RETURNS varbinary(max)
AS EXTERNAL NAME [UserDefinedFunctions].[UserDefinedFunctions].[clr_DecimalToDouble];
GO
CREATE FUNCTION dbo.clr_DoubleToDecimal(@Value varbinary(max)) RETURNS decimal(38, 10)
AS EXTERNAL NAME [UserDefinedFunctions].[UserDefinedFunctions].[clr_DoubleToDecimal];
GO
CREATE FUNCTION dbo.clr_FloatToDouble(@Value float) RETURNS varbinary(max)
AS EXTERNAL NAME [UserDefinedFunctions].[UserDefinedFunctions].[clr_FloatToDouble];
GO
CREATE FUNCTION dbo.clr_DoubleToFloat(@Value varbinary(max)) RETURNS float
AS EXTERNAL NAME [UserDefinedFunctions].[UserDefinedFunctions].[clr_DoubleToFloat];
GO
CREATE FUNCTION dbo.clr_CalculateRecNo(@RecID uniqueidentifier, @CreateDate datetime) RETURNS bigint
AS EXTERNAL NAME [UserDefinedFunctions].[UserDefinedFunctions].[clr_CalculateRecNo];
GO
CREATE FUNCTION dbo.clr_RegExMatch(@inputString nvarchar(max), @patternString nvarchar(max)) RETURNS bit
AS EXTERNAL NAME [UserDefinedFunctions].[UserDefinedFunctions].[clr_RegExMatch];
GO
CREATE FUNCTION dbo.clr_MaskFloatP(@inputFloat float, @paramString nvarchar(max), @position smallint) RETURNS float
AS EXTERNAL NAME [UserDefinedFunctions].[UserDefinedFunctions].[clr_MaskFloatP];
GO
CREATE FUNCTION dbo.clr_MaskBooleanP(@inputBool bit, @paramString nvarchar(max), @position smallint) RETURNS bit
AS EXTERNAL NAME [UserDefinedFunctions].[UserDefinedFunctions].[clr_MaskBooleanP];
GO
CREATE FUNCTION dbo.clr_MaskDateP(@inputDate datetime, @paramString nvarchar(max), @position smallint) RETURNS datetime
AS EXTERNAL NAME [UserDefinedFunctions].[UserDefinedFunctions].[clr_MaskDateP];
GO
CREATE FUNCTION dbo.clr_MaskStringP(@inputString nvarchar(max), @paramString nvarchar(max), @position smallint) RETURNS nvarchar(max)
AS EXTERNAL NAME [UserDefinedFunctions].[UserDefinedFunctions].[clr_MaskStringP];
GO
CREATE FUNCTION dbo.clr_MaskFloatT(@inputFloat float, @maskType smallint) RETURNS float
AS EXTERNAL NAME [UserDefinedFunctions].[UserDefinedFunctions].[clr_MaskFloatT];
GO
CREATE FUNCTION dbo.clr_MaskBooleanT(@inputBool bit, @maskType smallint) RETURNS bit
AS EXTERNAL NAME [UserDefinedFunctions].[UserDefinedFunctions].[clr_MaskBooleanT];
GO
CREATE FUNCTION dbo.clr_MaskDateT(@inputDate datetime, @maskType smallint) RETURNS datetime
AS EXTERNAL NAME [UserDefinedFunctions].[UserDefinedFunctions].[clr_MaskDateT];
GO
CREATE FUNCTION dbo.clr_MaskStringT(@inputString nvarchar(max), @maskType smallint) RETURNS nvarchar(max)
AS EXTERNAL NAME [UserDefinedFunctions].[UserDefinedFunctions].[clr_MaskStringT];
GO
