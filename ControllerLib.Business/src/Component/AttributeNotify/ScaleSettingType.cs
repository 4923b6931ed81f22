namespace ControllerLib.Business.Component.AttributeNotify
{
    /// <summary>
    /// All flags are plain bools defaulting to false: simultaneous discharge, middle bucket
    /// counting off, separate pipeline.
    /// </summary>
    public class ScaleSettingType
    {
        public int ScaleNo { get; set; }//秤号

        public bool PL { get; set; }    //12取1
        public bool BlankingWay { get; set; }   //下料方式true:顺序下料 false:齐动下料

        public bool MiddleBucket { get; set; } // true 开启中间桶计数，false关闭中间桶

        public bool SamePipeline { get; set; } // true 同管线 false 独管线

        public int DecimalDigit { get; set; } //小数位保留位数
    }
}
