-- LineInventory: the line-side inventory, reached through the linked server "Tanks".
CREATE DATABASE [LineInventory]
GO
USE [LineInventory]
GO
CREATE TABLE [dbo].[t_BAS_MaterialBarcode](
	[Barcode] [nvarchar](100) NOT NULL,
	[MaterialNo] [nvarchar](50) NULL,
	[BeUsed] [bit] NOT NULL DEFAULT ((0)),
	[ExpirationDate] [datetime] NULL)
