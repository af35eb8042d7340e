// 本机工作台：显示账户所有者；离线时保留底部提示，连上账户后收起。
document.addEventListener('DOMContentLoaded',()=>{const meta=document.querySelector('meta[name="master-local-owner"]'),owner=meta?meta.content:'desktop-offline';
 betaEl('owner').textContent=owner==='desktop-offline'?'· 离线':'· '+owner;
 const state=betaEl('local-workbench-state');if(state&&owner!=='desktop-offline')setTimeout(()=>state.remove(),4000);});
