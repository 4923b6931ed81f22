-- AMMWS: the line's main database, with only the columns that this project reads or writes.
-- The half-year databases AMMWSyyyy0101 / AMMWSyyyy0701 are made by D_Common.CreateProcessDataBase.
CREATE DATABASE [AMMWS]
GO
USE [AMMWS]
GO
CREATE TABLE [dbo].[t_SYS_AlarmLog](
	[ID] [int] IDENTITY(1,1) NOT NULL,
	[AlarmGroup] [nvarchar](50) NULL,
	[AlarmTime] [datetime] NULL,
	[AlarmCode] [nvarchar](100) NULL,
	[AlarmMsg] [nvarchar](200) NULL,
	[Notes] [nvarchar](200) NULL,
	[MachineID] [nvarchar](50) NULL,
	[WorkOrderNo] [nvarchar](50) NULL,
	[Batch] [int] NULL)

CREATE TABLE [dbo].[t_SYS_OperationLog](
	[ID] [int] IDENTITY(1,1) NOT NULL,
	[OperatingForm] [nvarchar](100) NULL,
	[OperatingType] [nvarchar](50) NULL,
	[Operator] [nvarchar](50) NULL,
	[OperatingObject] [nvarchar](200) NULL,
	[Field] [nvarchar](100) NULL,
	[OldValve] [nvarchar](500) NULL,
	[NewValue] [nvarchar](500) NULL,
	[OperatingTime] [datetime] NULL)

CREATE TABLE [dbo].[t_BAS_Parts](
	[PartNo] [nvarchar](50) NOT NULL,
	[PartName] [nvarchar](100) NULL)

CREATE TABLE [dbo].[t_BAS_Buckets](
	[id] [int] IDENTITY(1,1) NOT NULL,
	[Corp] [nvarchar](50) NULL,
	[MachineID] [int] NULL,
	[MachineCode] [nvarchar](50) NULL,
	[BucketGroup] [nvarchar](50) NULL,
	[BucketNo] [nvarchar](50) NULL,
	[PartNo] [nvarchar](50) NULL,
	[MaterialNo] [nvarchar](50) NULL,
	[AreaNo] [int] NULL,
	[PlcBucketNo] [int] NULL)

CREATE TABLE [dbo].[t_BAS_MachineChannels](
	[id] [int] IDENTITY(1,1) NOT NULL,
	[MachineID] [int] NULL,
	[ChannelType] [int] NULL,
	[ChannelNo] [int] NULL,
	[IsEnabled] [bit] NULL,
	[BucketID] [int] NULL,
	[BucketChannel] [int] NULL,
	[SharedPipeline] [bit] NULL)

CREATE TABLE [dbo].[t_BAS_BucketStock](
	[id] [int] IDENTITY(1,1) NOT NULL,
	[BucketNo] [int] NULL,
	[SignedQty] [decimal](18, 3) NULL,
	[Validflag] [bit] NULL)

CREATE TABLE [dbo].[t_BAS_BasicDataChange1](
	[id] [int] IDENTITY(1,1) NOT NULL,
	[DataChangeGUID] [nvarchar](50) NULL)

CREATE TABLE [dbo].[t_BAS_BasicDataChange2](
	[id] [int] IDENTITY(1,1) NOT NULL,
	[DataChangeGUID] [nvarchar](50) NULL)

CREATE TABLE [dbo].[t_MFG_Formula](
	[GUID] [nvarchar](50) NOT NULL,
	[FormulaCode] [nvarchar](50) NULL,
	[FormulaName] [nvarchar](100) NULL,
	[P] [decimal](18, 3) NULL,
	[I] [decimal](18, 3) NULL,
	[D] [decimal](18, 3) NULL,
	[MinRotatingSpeed] [decimal](18, 3) NULL,
	[MaxRotatingSpeed] [decimal](18, 3) NULL)

CREATE TABLE [dbo].[t_MFG_WorkOrder](
	[id] [int] IDENTITY(1,1) NOT NULL,
	[WorkOrderNo] [nvarchar](50) NOT NULL,
	[ProductNo] [nvarchar](50) NULL,
	[FormulaGUID] [nvarchar](50) NULL,
	[LineID] [int] NULL,
	[TargetBatchNum] [int] NULL,
	[BatchNum] [int] NULL,
	[FinishBatchNum] [int] NULL,
	[OrderState] [int] NULL,
	[OrderWeight] [decimal](18, 3) NULL,
	[FinishWeight] [decimal](18, 3) NULL,
	[LotNo] [nvarchar](50) NULL,
	[JumpState] [int] NULL,
	[JumpWorkOrderNo] [nvarchar](50) NULL)

CREATE TABLE [dbo].[t_MFG_FormulaDetail](
	[id] [int] IDENTITY(1,1) NOT NULL,
	[FormulaGUID] [nvarchar](50) NULL,
	[MachineID] [nvarchar](50) NULL,
	[ScaleNo] [int] NULL,
	[Section] [int] NULL,
	[Interval] [int] NULL,
	[MaterialNo] [nvarchar](50) NULL,
	[MaterialName] [nvarchar](100) NULL,
	[MaterialType] [nvarchar](50) NULL,
	[SetValue] [decimal](18, 3) NULL,
	[Speed] [decimal](18, 3) NULL,
	[Drop] [decimal](18, 3) NULL,
	[StopValue] [decimal](18, 3) NULL,
	[OverproofUp] [decimal](18, 3) NULL,
	[OverproofDown] [decimal](18, 3) NULL,
	[Inch] [decimal](18, 3) NULL)

CREATE TABLE [dbo].[t_MFG_WorkOrderCompletion](
	[id] [int] IDENTITY(1,1) NOT NULL,
	[WorkOrderNo] [nvarchar](50) NULL,
	[Batch] [int] NULL,
	[FormulaNo] [nvarchar](50) NULL,
	[FormulaName] [nvarchar](100) NULL,
	[BatchState] [int] NULL,
	[CreateTime] [datetime] NULL)

CREATE TABLE [dbo].[t_MFG_ProcessConfig](
	[id] [int] IDENTITY(1,1) NOT NULL,
	[ConfigSN] [nvarchar](50) NULL,
	[ConfigGroup] [nvarchar](50) NULL,
	[ConfigCode] [nvarchar](50) NULL,
	[zh-CN] [nvarchar](100) NULL,
	[LanguageWordCode] [nvarchar](50) NULL)

CREATE TABLE [dbo].[t_MFG_WorkOrderProcess](
	[id] [int] IDENTITY(1,1) NOT NULL,
	[WorkOrderNo] [nvarchar](50) NULL,
	[SN] [int] NULL,
	[StepNo] [int] NULL,
	[ConfigCode] [nvarchar](50) NULL,
	[ActionID] [int] NULL,
	[ClosingConditionID] [int] NULL,
	[PlatformID] [int] NULL,
	[HighLowSpeedID] [int] NULL,
	[MixingTime] [decimal](18, 1) NULL,
	[MixingTemp] [decimal](18, 1) NULL,
	[RotateSpeed] [decimal](18, 1) NULL,
	[Pressure] [decimal](18, 1) NULL,
	[TurningTimes] [int] NULL,
	[FallingTime] [decimal](18, 1) NULL,
	[RisingTime] [decimal](18, 1) NULL,
	[IsLowMixer] [bit] NULL)

CREATE TABLE [dbo].[t_MFG_ProcessTypeRecord](
	[ID] [bigint] IDENTITY(1,1) NOT NULL,
	[WorkOrderNo] [nvarchar](50) NULL,
	[Batch] [int] NULL,
	[ProcessType] [int] NULL,
	[ProcessSN] [int] NULL,
	[AttributeGroup] [nvarchar](50) NULL,
	[AttributeID] [nvarchar](50) NULL,
	[AttributeName] [nvarchar](50) NULL,
	[AttributeValue] [nvarchar](50) NULL,
	[AttributeTime] [datetime] NULL,
	[CreateTime] [datetime] NULL)

CREATE TABLE [dbo].[t_MFG_BlenderProcessTypeRecord](
	[ID] [bigint] IDENTITY(1,1) NOT NULL,
	[WorkOrderNo] [nvarchar](50) NULL,
	[Batch] [int] NULL,
	[BlenderNo] [int] NULL,
	[ProcessType] [int] NULL,
	[ProcessSN] [int] NULL,
	[AttributeGroup] [nvarchar](50) NULL,
	[AttributeID] [nvarchar](50) NULL,
	[AttributeName] [nvarchar](50) NULL,
	[AttributeValue] [nvarchar](50) NULL,
	[AttributeTime] [datetime] NULL,
	[CreateTime] [datetime] NULL)

CREATE TABLE [dbo].[t_MFG_WorkOrderCompletionBarcode](
	[ID] [int] IDENTITY(1,1) NOT NULL,
	[WorkOrderNo] [nvarchar](50) NULL,
	[Batch] [int] NULL,
	[IsValid] [bit] NULL,
	[CreateTime] [datetime] NULL)

CREATE TABLE [dbo].[t_MFG_WeighingRecord](
	[ID] [int] IDENTITY(1,1) NOT NULL,
	[WorkOrderNo] [nvarchar](50) NULL,
	[Batch] [int] NULL,
	[IsValid] [bit] NULL,
	[WeighTime] [datetime] NULL)

CREATE TABLE [dbo].[t_MFG_ProcessDataCollection](
	[ID] [bigint] IDENTITY(1,1) NOT NULL,
	[WorkOrderNo] [nvarchar](50) NULL,
	[Batch] [int] NULL,
	[ProcessType] [int] NULL,
	[AttributeID] [nvarchar](50) NULL,
	[AttributeValue] [nvarchar](50) NULL,
	[CreateTime] [datetime] NULL)
