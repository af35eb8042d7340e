// 工作台页面的基础函数：元素查找、账户接口、电脑任务入口（桌面客户端会换成打包的任务流程），以及语音输入按钮。
function betaEl(id){return document.getElementById(id)}
async function api(path,options){const r=await fetch('https://workbench.example'+path,Object.assign({credentials:'include',headers:{'Content-Type':'application/json'}},options||{}));const data=await r.json();if(!r.ok)throw new Error(data.error||('HTTP '+r.status));return data}
async function runAssistantTask(prompt,mode){betaEl('agent-log').textContent='电脑任务需要在设计师小助理桌面客户端中运行。'}
document.addEventListener('DOMContentLoaded',()=>{
 betaEl('task-form').addEventListener('submit',e=>{e.preventDefault();const p=betaEl('prompt').value.trim();if(p)window.runAssistantTask(p,betaEl('mode').value)});
 const mic=betaEl('mic'),bridge=window.chrome&&window.chrome.webview;let session=null;
 if(!bridge||!window.designAssistantDictation)return;
 mic.hidden=false;
 mic.onclick=()=>{if(session){bridge.postMessage({type:'dictation-stop',id:session});return}session=crypto.randomUUID();mic.textContent='■ 停止';bridge.postMessage({type:'dictation-start',id:session})};
 bridge.addEventListener('message',e=>{const m=e.data||{};if(m.id!==session)return;
  if(m.type==='dictation-result')betaEl('prompt').value+=m.text;
  if(m.type==='dictation-error')betaEl('agent-log').textContent='语音输入不可用：'+m.text;
  if(m.type==='dictation-end'||m.type==='dictation-error'){session=null;mic.textContent='🎤 语音输入'}});
});
