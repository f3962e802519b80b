namespace DravoVo.Media { }
