-- AMMWS_Language: the word bank in the database (words by code and language).
CREATE DATABASE [AMMWS_Language]
GO
USE [AMMWS_Language]
GO
CREATE TABLE [dbo].[t_SYS_MultiLanguageWords](
	[ID] [int] IDENTITY(1,1) NOT NULL,
	[WordCode] [nvarchar](50) NULL,
	[LanguageCode] [nvarchar](20) NULL,
	[LanguageText] [nvarchar](200) NULL)
